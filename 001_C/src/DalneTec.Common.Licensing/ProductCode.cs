namespace DalneTec.Common.Licensing
{
    /// <summary>
    /// Has no named members; recording headers carry it as a ushort cast.
    /// </summary>
    public enum ProductCode
    {
    }
}
