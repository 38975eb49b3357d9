// Stand-in for iTextSharp's Image (iTextSharp is not served here): a picture with the size and
// position, in PDF points from the bottom-left corner, at which PdfContentByte draws it.
namespace iTextSharp.text
{
    public class Image
    {
        private Image(byte[] content)
        {
            Content = content;
        }

        internal byte[] Content { get; }

        internal float Width { get; private set; }

        internal float Height { get; private set; }

        internal float X { get; private set; }

        internal float Y { get; private set; }

        public static Image GetInstance(byte[] content)
        {
            return new Image(content);
        }

        public void ScaleAbsoluteWidth(float width)
        {
            Width = width;
        }

        public void ScaleAbsoluteHeight(float height)
        {
            Height = height;
        }

        public void SetAbsolutePosition(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}
