// Stand-in for CommonMark.NET's CommonMarkConverter: the Markdown is turned into HTML by
// Markdig.
namespace CommonMark
{
    public static class CommonMarkConverter
    {
        public static string Convert(string source)
        {
            return Markdig.Markdown.ToHtml(source);
        }
    }
}
