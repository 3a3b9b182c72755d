// One captured frame: width x height RGB bytes, top row first.
public class ImageData
{
    public int width;
    public int height;
    public byte[] pixelData;
}
