/*
 * Holds one constant product code, a GUID written in braces.
 */
namespace QualeRel.BToE.Service.Util
{
    public static class MetadataInfo
    {
        public const string ProductCode = "{1ED60F87-9DD1-4A3A-9A7F-BAA708F6FFA5}";
    }
}
