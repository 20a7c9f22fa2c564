/*
 * Stand-in for the QuestPDF package (not served here), namespace QuestPDF.Helpers: the page
 * sizes that CfdiPagoPdfGenerator names, in PDF points (1/72 inch).
 */
namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public float Width { get; }
        public float Height { get; }

        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public static class PageSizes
    {
        /// <summary>US Letter, 8.5 x 11 inches.</summary>
        public static PageSize Letter => new PageSize(612, 792);
    }
}
