/// <summary>
/// A float heightmap, 0..1, indexed [y, x].
/// </summary>
public class GrayScaleImage
{
    private readonly float[,] pixels;

    public GrayScaleImage(int width, int height)
    {
        pixels = new float[height, width];
    }

    public int Width => pixels.GetLength(1);
    public int Height => pixels.GetLength(0);

    public float this[int y, int x]
    {
        get => pixels[y, x];
        set => pixels[y, x] = value;
    }
}
