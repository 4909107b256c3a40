/*
 * Drives collaboration on the map folder against the project server and pushes every change of
 * state to the view through Changed. Network actions go through Run, which lets one operation run
 * at a time, shows a status, turns failures into status text and refreshes the view. Send adds the
 * bearer token and a user header and parses JSON with JsonUtility. The checkout is kept in
 * PlayerPrefs per project, and SwitchTo saves the map folder as the current checkout's working
 * copy before restoring or downloading the target's files and flagging a scene reload.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The collaboration controller behind CollaborationView: talks to the project server, keeps the
/// checkout and the local working copies of the map folder, and refreshes the view after every
/// change of state.
/// </summary>
public sealed class CollaborationPanel : MonoBehaviour
{
    /// <summary>
    /// The nested types are the JSON shapes exchanged with the server and stored locally, so they
    /// use public fields.
    /// </summary>
    [Serializable]
    public sealed class Commit
    {
        public string id;
        public string message;
        public string author;
        // Unix seconds.
        public double created;
        public string[] parents;
    }

    [Serializable]
    public sealed class Branch
    {
        public string name;
        public string head;
    }

    [Serializable]
    public sealed class Checkout
    {
        public string branch;
        /// <summary>
        /// Set when the checkout sits on a node instead of following its line; Target sets it for
        /// node selections.
        /// </summary>
        public bool detached;
        public string head;
        // Digest of the files as loaded or published: the baseline that local edits differ from.
        public string digest;
    }

    [Serializable]
    public sealed class MapFile
    {
        // Relative to the map folder, with '/'.
        public string path;
        // Base64.
        public string content;
    }

    [Serializable]
    public sealed class Workspace
    {
        public Checkout checkout;
        /// <summary>
        /// True when the saved files' digest equals the checkout's baseline digest.
        /// </summary>
        public bool submitted;
        public MapFile[] files;
    }

    [Serializable] sealed class BranchList { public Branch[] branches; }
    /// <summary>
    /// more says whether older commits follow this page.
    /// </summary>
    [Serializable] sealed class CommitPage { public Commit[] commits; public bool more; }
    [Serializable] sealed class FileList { public MapFile[] files; }
    [Serializable] sealed class PublishRequest { public string branch; public string parent; public string message; public MapFile[] files; }
    [Serializable] sealed class PublishResult { public string id; public string branch; }
    [Serializable] sealed class MergeResult { public string head; public string branch; }
    [Serializable] sealed class ServerError { public string error; }

    [Serializable]
    sealed class MergeRequest
    {
        public string left;
        public string right;
        public string key;
        public CollaborationMergeResolution[] resolutions;
        public string message;
        public string requestId;
    }

    const string ServerKey = "rwrme.collaboration.server";
    const string ProjectKey = "rwrme.collaboration.project";
    /// <summary>
    /// A prefix: the project name is appended, so each project remembers its own checkout.
    /// </summary>
    const string CheckoutKey = "rwrme.collaboration.checkout.";
    const string DefaultBranch = "main";
    /// <summary>
    /// History page size: once 20 commits are loaded, LoadMoreHistory asks for skip=20&amp;take=20.
    /// </summary>
    const int HistoryPage = 20;
    /// <summary>
    /// One client for every request. A 30-second timeout reaches Run as TaskCanceledException and
    /// becomes the timeout status.
    /// </summary>
    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public CollaborationView view;
    // The folder of the map's files, which is what the project versions.
    public string mapFolder;

    // Kept in memory only, never saved.
    string token;
    /// <summary>
    /// Null when no checkout is saved for the project.
    /// </summary>
    Checkout checkout;

    public bool Visible { get; private set; }
    public bool Busy { get; private set; }
    public string Status { get; private set; } = "";
    public string Server { get; private set; } = "";
    public string Project { get; private set; } = "";
    public string UserId => CollaborationIdentity.UserId;
    public bool Connected { get; private set; }
    public Branch[] Branches { get; private set; } = new Branch[0];
    public Commit[] Commits { get; private set; } = new Commit[0];
    public bool HasMoreHistory { get; private set; }
    public string SelectedRevision { get; private set; }
    public string SelectedBranch { get; private set; }
    /// <summary>
    /// A branch selection turns into a node selection once the branch's head no longer equals the
    /// selected revision, for example after a refresh moves the head from X to Y while X stays
    /// selected.
    /// </summary>
    public bool SelectionIsNode => string.IsNullOrEmpty(SelectedBranch) || Head(SelectedBranch) != SelectedRevision;
    public string CurrentBranch => checkout?.branch;
    public string CurrentHead => checkout?.head;
    public bool CurrentReady => !string.IsNullOrEmpty(checkout?.head);
    public bool IsDetached => checkout != null && checkout.detached;
    /// <summary>
    /// False when the target's workspace key equals the current checkout's, so what is already
    /// loaded cannot be switched to again.
    /// </summary>
    public bool CanSwitch => Connected && !string.IsNullOrEmpty(SelectedRevision)
        && (checkout == null || CollaborationWorkspaceStore.Key(Target()) != CollaborationWorkspaceStore.Key(checkout));
    /// <summary>
    /// Without a checkout, any connected state may submit. Otherwise the whole map folder is read
    /// and digested on every evaluation and compared with the baseline.
    /// </summary>
    public bool CanSubmit => Connected && (checkout == null || CollaborationWorkspaceStore.Digest(ReadMap()) != checkout.digest);
    public bool NeedsReload { get; private set; }
    public string MergeAnchor { get; private set; }
    public CollaborationMergeSession MergeSession { get; private set; }

    /// <summary>
    /// Server and project are read first, because the saved checkout is looked up under the
    /// project.
    /// </summary>
    void Start()
    {
        Server = PlayerPrefs.GetString(ServerKey, "");
        Project = PlayerPrefs.GetString(ProjectKey, "");
        checkout = LoadCheckout();
        view.Bind(this);
    }

    public void Open() { Visible = true; Changed(); }

    public void Close() { Visible = false; Changed(); }

    public void Connect(string server, string project, string user, string accessToken)
    {
        // The user id is checked before any request; a rejected id only sets the status.
        try { CollaborationIdentity.SetUserId(user); }
        catch (ArgumentException e) { Status = e.Message; Changed(); return; }
        Run("正在连接 " + server + " …", async () =>
        {
            // The trailing slash is trimmed because Send joins Server and "/projects/" itself.
            Server = server.Trim().TrimEnd('/');
            Project = project.Trim();
            token = accessToken;
            // A failed first load drops the token and leaves Connected false, and the exception
            // still reaches Run's status handling.
            try { await LoadRemote(); }
            catch { token = null; throw; }
            Connected = true;
            PlayerPrefs.SetString(ServerKey, Server);
            PlayerPrefs.SetString(ProjectKey, Project);
            PlayerPrefs.Save();
            // Loaded again because the project, and so the checkout key, may have changed.
            checkout = LoadCheckout();
            view.HideConnection();
            Status = "已连接 " + Project;
        });
    }

    /// <summary>
    /// Clears remote state, selection and merge, but leaves the checkout and the map folder as they
    /// are.
    /// </summary>
    public void Disconnect()
    {
        token = null;
        Connected = false;
        Branches = new Branch[0];
        Commits = new Commit[0];
        HasMoreHistory = false;
        SelectedRevision = SelectedBranch = MergeAnchor = null;
        MergeSession = null;
        Status = "已断开连接";
        Changed();
    }

    public void RefreshBranches() => Run("正在刷新…", async () => { await LoadRemote(); Status = "已刷新"; });

    public void LoadMoreHistory() => Run("正在加载更早的提交…", async () =>
    {
        // Skips the commits already held, so each page appends after them.
        CommitPage page = await Get<CommitPage>("commits?skip=" + Commits.Length + "&take=" + HistoryPage);
        Commits = Commits.Concat(page.commits ?? new Commit[0]).ToArray();
        HasMoreHistory = page.more;
        Status = "已加载 " + Commits.Length + " 个提交";
    });

    public void SelectRevision(string id)
    {
        SelectedRevision = id;
        // Clearing the branch makes SelectionIsNode true for this revision.
        SelectedBranch = null;
        Changed();
    }

    public void SelectBranch(string name)
    {
        SelectedBranch = name;
        // Null when the name is not among the loaded branches.
        SelectedRevision = Head(name);
        Changed();
    }

    /// <summary>
    /// The lambda builds the target when Run starts the work, from the selection at that moment.
    /// </summary>
    public void SwitchToSelected() => Run("正在载入 " + Short(SelectedRevision) + " …", () => SwitchTo(Target(), false));

    public void UpdateCurrent() => Run("正在更新…", async () =>
    {
        // A detached checkout moves to its line's head as last loaded, without loading again first
        // and with forceRemote false.
        if (IsDetached)
        {
            await SwitchTo(new Checkout { branch = checkout.branch, head = Head(checkout.branch) }, false);
            return;
        }
        await LoadRemote();
        // Edits count as unsubmitted only when the checkout has a head and the folder digest
        // differs. The backup copies that checkout as detached, so its workspace key differs from
        // the line's.
        Checkout backup = CurrentReady && CanSubmit
            ? new Checkout { branch = checkout.branch, detached = true, head = checkout.head, digest = checkout.digest } : null;
        // Unsubmitted edits are backed up as the working copy of the node they were made on, which
        // no switch to the line overwrites and which loading that node restores.
        if (backup != null) SaveWorkingCopy(backup);
        string branch = CurrentBranch ?? DefaultBranch;
        await SwitchTo(new Checkout { branch = branch, head = Head(branch) }, true);
        if (backup != null) Status += "，本地修改已备份为节点 " + Short(backup.head) + " 的工作副本";
    });

    public void Publish(string message) => Run("正在提交…", async () =>
    {
        MapFile[] files = ReadMap();
        string branch = checkout?.branch ?? DefaultBranch;
        // All files are sent with the current head as parent. The reply may name a line other than
        // the one sent, which the status reports as a fork.
        PublishResult result = await Send<PublishResult>(HttpMethod.Post, "commits",
            new PublishRequest { branch = branch, parent = checkout?.head ?? "", message = message, files = files });
        // The baseline becomes the digest of the files just sent, so CanSubmit stays false until
        // the folder changes.
        SetCheckout(new Checkout { branch = result.branch, head = result.id, digest = CollaborationWorkspaceStore.Digest(files) });
        await LoadRemote();
        SelectedBranch = result.branch;
        SelectedRevision = result.id;
        Status = result.branch == branch ? "已提交 " + Short(result.id) + " 到 " + branch
            : "基础节点已有后续，已自动分叉到 " + result.branch;
    });

    public void CreateBranch(string name) => Run("正在创建工作线 " + name + " …", async () =>
    {
        // The new line starts at the selected revision, not at the checkout.
        string head = SelectedRevision;
        await Send<Branch>(HttpMethod.Post, "branches", new Branch { name = name, head = head });
        Checkout target = new Checkout { branch = name, head = head };
        // From the node being edited, the local edits come along unchanged.
        if (CurrentReady && head == CurrentHead)
        {
            target.digest = checkout.digest;
            SetCheckout(target);
        }
        else await SwitchTo(target, false);
        await LoadRemote();
        SelectedBranch = name;
        SelectedRevision = head;
        Status = "已创建工作线 " + name;
    });

    public void PickForMerge()
    {
        // The first pick sets the anchor, picking the anchor again clears it, and any other pick
        // starts a session with the anchor as left and the selection as right. Run refreshes the
        // view in that last case, so Changed is skipped there.
        if (string.IsNullOrEmpty(MergeAnchor)) MergeAnchor = SelectedRevision;
        else if (MergeAnchor == SelectedRevision) MergeAnchor = null;
        else
        {
            MergeSession = new CollaborationMergeSession(MergeAnchor, SelectedRevision);
            Run("正在计算合并计划…", RequestPlan);
            return;
        }
        Changed();
    }

    public void SelectMergeConflict(string key)
    {
        MergeSession.selectedKey = key;
        MergeSession.detail = null;
        Run("正在读取版本…", RequestDetail);
    }

    public void ResolveMergeConflict(string choice, string text, string parent)
    {
        MergeSession.Choose(choice, text, parent);
        Run("正在更新合并计划…", RequestPlan);
    }

    public void ResetMergeConflict()
    {
        MergeSession.Reset();
        Run("正在更新合并计划…", RequestPlan);
    }

    public void CommitVisualMerge(string message)
    {
        CollaborationMergeSession session = MergeSession;
        // Once the merge node exists, the same command loads it instead of creating another, and
        // then ends the session.
        if (!string.IsNullOrEmpty(session.completedHead))
        {
            Run("正在载入合并节点…", async () =>
            {
                await SwitchTo(new Checkout { branch = session.completedBranch, head = session.completedHead }, true);
                MergeSession = null;
                MergeAnchor = null;
            });
            return;
        }
        // A retry sends what the first attempt sent, under the same request id.
        if (!session.attempted) session.commitMessage = message;
        // Marked before the request, so a failed attempt still counts and keeps its message.
        session.attempted = true;
        Run("正在创建合并节点…", async () =>
        {
            MergeResult result = await Send<MergeResult>(HttpMethod.Post, "merge/commit", new MergeRequest
            {
                left = session.left, right = session.right, resolutions = session.Resolutions,
                message = session.commitMessage, requestId = session.requestId
            });
            session.completedHead = result.head;
            session.completedBranch = result.branch;
            await LoadRemote();
            Status = "已创建合并节点 " + Short(result.head) + "（" + result.branch + "）";
        });
    }

    public void CancelVisualMerge()
    {
        MergeSession = null;
        MergeAnchor = null;
        Changed();
    }

    public void ReloadCurrentScene()
    {
        NeedsReload = false;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    void Changed() => view.Refresh(this);

    /// <summary>
    /// While one operation runs, later calls return at once and are not queued. The view refreshes
    /// before the work starts and again after it ends, whether the work succeeded or failed.
    /// </summary>
    async void Run(string status, Func<Task> work)
    {
        if (Busy) return;
        Busy = true;
        Status = status;
        Changed();
        try { await work(); }
        catch (HttpRequestException e) { Status = "无法连接服务器：" + e.Message; }
        catch (TaskCanceledException) { Status = "无法连接服务器：请求超时"; }
        catch (Exception e) { Status = e.Message; }
        Busy = false;
        Changed();
    }

    async Task LoadRemote()
    {
        // History is reset to the first page, dropping any older pages loaded before.
        Branches = (await Get<BranchList>("branches")).branches ?? new Branch[0];
        CommitPage page = await Get<CommitPage>("commits?skip=0&take=" + HistoryPage);
        Commits = page.commits ?? new Commit[0];
        HasMoreHistory = page.more;
    }

    async Task RequestPlan()
    {
        CollaborationMergeSession session = MergeSession;
        // Every plan request carries all resolutions made so far for this left and right.
        session.Accept(await Send<CollaborationMergePlan>(HttpMethod.Post, "merge/plan",
            new MergeRequest { left = session.left, right = session.right, resolutions = session.Resolutions }));
        // A selected conflict whose detail is empty has its detail fetched in the same operation.
        if (session.selectedKey != null && session.detail == null) await RequestDetail();
        Status = session.plan.unresolved == 0 ? "冲突已全部解决，可以创建合并节点" : "待解决冲突 " + session.plan.unresolved + " 项";
    }

    async Task RequestDetail()
    {
        CollaborationMergeSession session = MergeSession;
        session.detail = await Send<CollaborationMergeDetail>(HttpMethod.Post, "merge/detail",
            new MergeRequest { left = session.left, right = session.right, key = session.selectedKey });
        Status = "冲突 " + session.selectedKey;
    }

    // The map folder is saved as the working copy of the current checkout, then the target's
    // unsubmitted working copy is restored, or its files are downloaded.
    async Task SwitchTo(Checkout target, bool forceRemote)
    {
        // Saving comes first, so the current edits are kept even when the download below fails; a
        // failed download leaves the map folder untouched.
        SaveWorkingCopy();
        Workspace saved = CollaborationWorkspaceStore.Load(WorkspacePath(target));
        MapFile[] files;
        if (CollaborationWorkspaceStore.ShouldRestore(saved, forceRemote))
        {
            // A restored copy brings its own checkout, including its baseline digest.
            target = saved.checkout;
            files = saved.files;
            Status = "已恢复本地工作副本 " + CollaborationWorkspaceStore.Key(target);
        }
        else
        {
            files = (await Get<FileList>("commits/" + target.head + "/files")).files ?? new MapFile[0];
            // Freshly downloaded files are their own baseline, so nothing counts as edited.
            target.digest = CollaborationWorkspaceStore.Digest(files);
            Status = "已载入 " + Short(target.head);
        }
        WriteMap(files);
        SetCheckout(target);
        // The files on disk have changed under the loaded scene.
        NeedsReload = true;
    }

    Checkout Target()
    {
        // A node keeps the current line's name, or main, but is detached; a branch selection
        // follows that line.
        return SelectionIsNode
            ? new Checkout { branch = checkout?.branch ?? DefaultBranch, detached = true, head = SelectedRevision }
            : new Checkout { branch = SelectedBranch, head = SelectedRevision };
    }

    void SaveWorkingCopy(Checkout current = null)
    {
        // A map that was never loaded from or published to the project is kept as "local".
        current = current ?? checkout ?? new Checkout { branch = "local", digest = "" };
        MapFile[] files = ReadMap();
        CollaborationWorkspaceStore.Save(WorkspacePath(current), new Workspace
        {
            checkout = current, files = files, submitted = CollaborationWorkspaceStore.Digest(files) == current.digest
        });
    }

    /// <summary>
    /// One JSON file per workspace key, in a folder per project under the data path.
    /// </summary>
    string WorkspacePath(Checkout state) =>
        Path.Combine(Application.persistentDataPath, "collaboration", Project, CollaborationWorkspaceStore.Key(state) + ".json");

    Checkout LoadCheckout()
    {
        string saved = PlayerPrefs.GetString(CheckoutKey + Project, "");
        return saved == "" ? null : JsonUtility.FromJson<Checkout>(saved);
    }

    void SetCheckout(Checkout value)
    {
        checkout = value;
        PlayerPrefs.SetString(CheckoutKey + Project, JsonUtility.ToJson(value));
        PlayerPrefs.Save();
    }

    MapFile[] ReadMap()
    {
        // A missing folder reads as no files.
        if (!Directory.Exists(mapFolder)) return new MapFile[0];
        // Paths are stored relative and with '/', so maps\a read on Windows is stored as maps/a.
        return Directory.GetFiles(mapFolder, "*", SearchOption.AllDirectories)
            .Select(f => new MapFile
            {
                path = Path.GetRelativePath(mapFolder, f).Replace('\\', '/'),
                content = Convert.ToBase64String(File.ReadAllBytes(f))
            }).ToArray();
    }

    void WriteMap(MapFile[] files)
    {
        Directory.CreateDirectory(mapFolder);
        // Every existing file is deleted first, so files absent from the target do not survive;
        // empty folders remain.
        foreach (string file in Directory.GetFiles(mapFolder, "*", SearchOption.AllDirectories)) File.Delete(file);
        foreach (MapFile file in files)
        {
            string path = Path.Combine(mapFolder, file.path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Convert.FromBase64String(file.content));
        }
    }

    /// <summary>
    /// Null for a line not in the loaded list.
    /// </summary>
    string Head(string branch) => Branches.FirstOrDefault(b => b.name == branch)?.head;

    /// <summary>
    /// The first ten characters, or the whole id when it is shorter; empty for null or empty.
    /// </summary>
    static string Short(string id) => string.IsNullOrEmpty(id) ? "" : id.Substring(0, Math.Min(10, id.Length));

    Task<T> Get<T>(string path) => Send<T>(HttpMethod.Get, path);

    async Task<T> Send<T>(HttpMethod method, string path, object body = null)
    {
        // The project name is escaped as one path segment.
        var request = new HttpRequestMessage(method, Server + "/projects/" + Uri.EscapeDataString(Project) + "/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-User", UserId);
        if (body != null) request.Content = new StringContent(JsonUtility.ToJson(body), Encoding.UTF8, "application/json");
        using (HttpResponseMessage response = await http.SendAsync(request))
        {
            string text = await response.Content.ReadAsStringAsync();
            // A 401 is reported on its own; any other failure status carries the error field from
            // the server's JSON body.
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new Exception("访问令牌被拒绝（401）");
            if (!response.IsSuccessStatusCode)
                throw new Exception("服务器拒绝（" + (int)response.StatusCode + "）：" + JsonUtility.FromJson<ServerError>(text).error);
            return JsonUtility.FromJson<T>(text);
        }
    }
}
