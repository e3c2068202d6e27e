namespace VD.Core
{
    /// <summary>
    /// Reads and sends data at an address.
    /// </summary>
    public interface IProtocolProvider
    {
        /// <summary>
        /// The text found at the address.
        /// </summary>
        string GetData(ResourceLocation location);

        /// <summary>
        /// Posts the form-encoded fields to the address and returns the answer's text.
        /// </summary>
        string PostData(ResourceLocation location, string form);
    }
}
