/*
 * Holds default pixel limits for full and cropped images, both 1653 by 2338.
 */
namespace LibFunctions
{
    public class ImageManagerConfigPara
    {
        public int MaxImageWidth = 1653;
        public int MaxImageHeight = 2338;

        public int MaxCropImageWidth = 1653;
        public int MaxCropImageHeight = 2338;
    }
}
