namespace Soldedex.utils.localization
{
    /// <summary>
    /// Text to be shown in the reader's language. The library reads and writes it as an object and
    /// calls no member.
    /// </summary>
    public class LocalizableText
    {
    }
}
