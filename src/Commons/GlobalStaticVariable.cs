namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// Values shared by the whole program.
    /// </summary>
    public static class GlobalStaticVariable
    {
        /// <summary>
        /// The 8-character DES key of the credentials stored encoded.
        /// </summary>
        public static string SetKEY = "KsDesKey";

        /// <summary>
        /// The 8-character DES IV of the credentials stored encoded.
        /// </summary>
        public static string SetVI = "KsDesIv8";
    }
}
