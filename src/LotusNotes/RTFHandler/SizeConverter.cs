namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// One inch is 914400 EMU, 1440 twips or 96 pixels, and one point is 20 twips. Every result is
    /// cut toward zero by the integer cast.
    /// </summary>
    public static class ImageSizeConvertor
    {
        /// <summary>
        /// Twips to Emu
        /// </summary>
        /// <param name="twips"></param>
        /// <returns></returns>
        public static uint TwipsToEmu(int twips)
        {
            // Example: 720 twips gives 457200 EMU.
            return (uint)(914400.0 * twips / 1440.0);
        }

        /// <summary>
        /// Pixel to Emu
        /// </summary>
        /// <param name="pixel"></param>
        /// <returns></returns>
        public static uint PixelToEmu(int pixel)
        {
            // Assumes 96 pixels per inch, so one pixel is 9525 EMU.
            return (uint)(pixel * 914400.0 / 96.0);
        }

        /// <summary>
        /// Emu to Point
        /// </summary>
        /// <param name="emu"></param>
        /// <returns></returns>
        public static double EmuToPoint(uint emu)
        {
            // Goes through whole twips, so fractions below 1/20 point are lost. Example: 914400
            // EMU gives 1440 twips, which is 72 points.
            return EmuToTwips(emu) / 20.0;
        }

        /// <summary>
        /// Emu to Twips
        /// </summary>
        /// <param name="emu"></param>
        /// <returns></returns>
        public static uint EmuToTwips(uint emu)
        {
            return (uint)(emu * 1440.0 / 914400.0);
        }

        /// <summary>
        /// Twips to Pixel
        /// </summary>
        /// <param name="twips"></param>
        /// <returns></returns>
        public static uint TwipsToPixel(int twips)
        {
            // Example: 100 twips is 6.67 pixels and returns 6.
            return (uint)(twips * 96.0 / 1440.0);
        }

        /// <summary>
        /// Emu to Pixel
        /// </summary>
        /// <param name="emu"></param>
        /// <returns></returns>
        public static uint EmuToPixel(int emu)
        {
            return (uint)(emu * 96.0 / 914400.0);
        }

        /// <summary>
        /// Inch to Twips
        /// </summary>
        /// <param name="inches"></param>
        /// <returns></returns>
        public static ushort InchesToTwips(double inches)
        {
            // Results fit a ushort only up to 65535 twips, about 45.5 inches.
            return (ushort)(inches * 1440.0);
        }
        /// <summary>
        /// Inch to Pixel
        /// </summary>
        /// <param name="inches"></param>
        /// <returns></returns>
        public static ushort InchesToPixel(double inches)
        {
            // Example: 1 inch gives 1440 twips, which is 96 pixels.
            return (ushort)(TwipsToPixel((int)(inches * 1440.0)));
        }
    }
}
