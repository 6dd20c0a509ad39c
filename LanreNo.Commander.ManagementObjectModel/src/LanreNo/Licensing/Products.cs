namespace LanreNo.Licensing
{
    /// <summary>
    /// Represents the possible values for a product that can be installed.
    /// </summary>
    public enum Product
    {
        /// <summary>
        /// Gets the <see cref="Product"/> for the Hyper-V Commander product.
        /// </summary>
        VTCommander = 0x00000001,
        /// <summary>
        /// Gets the <see cref="Product"/> for the utilities product.
        /// </summary>
        VTUtilities = 0x00000002
    }

    /// <summary>
    /// Represents the possible values for a program that can be installed.
    /// </summary>
    public enum Program
    {
        /// <summary>
        /// Gets the <see cref="Program"/> for the fully-licensed product.
        /// </summary>
        Product = 0,
        /// <summary>
        /// Gets the <see cref="Program"/> for the Trial Mode product.
        /// </summary>
        Trial = 1,
        /// <summary>
        /// Gets the <see cref="Program"/> for the beta product.
        /// </summary>
        Beta = 2
    }

    /// <summary>
    /// Represents the possible values for a SKU of the product that can be installed.
    /// </summary>
    public enum SKU
    {
        /// <summary>
        /// Gets the <see cref="SKU"/> for the Commander Starter Edition.
        /// </summary>
        Starter = 0,
        /// <summary>
        /// Gets the <see cref="SKU"/> for the free utilities.
        /// </summary>
        Free = 1
    }
}
