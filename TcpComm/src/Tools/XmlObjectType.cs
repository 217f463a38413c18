namespace Tools
{
    /// <summary>
    /// Distinguishes text content from element content in XML objects.
    /// </summary>
    public enum XmlObjectType { Text, Element };


}
