namespace PelroVia.Common
{
    /// <summary>
    /// Generic product information.
    /// </summary>
    internal class ProductInformation
    {
        /// <summary>
        /// Product name.
        /// </summary>
        public const string Product = "BIS 4.x ACE";

        /// <summary>
        /// Product description.
        /// </summary>
        public const string Description = "BIS 4.x Access Engine";

        /// <summary>
        /// Product version.
        /// </summary>
        public const string ProductVersion = "0.0.0.0";

        /// <summary>
        /// Company name.
        /// </summary>
        public const string Company = "Ixdalin Security Systems B.V.";

        /// <summary>
        /// Product copyright.
        /// </summary>
        public const string Copyright = "Copyright © Ixdalin Security Systems B.V. 2021";

        /// <summary>
        /// Product trademark.
        /// </summary>
        public const string Trademark = "";

        /// <summary>
        /// Culture.
        /// </summary>
        public const string Culture = "";

        /// <summary>
        /// Active build configuration.
        /// </summary>
        public const string Configuration = "Release";
    }
}
