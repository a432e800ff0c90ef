namespace DalneTec.Devices.Api.Level2
{
    /// <summary>
    /// Names a tag: the prefix of the device that owns it and the tag's own name.
    /// </summary>
    public record TagId(string Prefix, string Name)
    {
        public override string ToString() => Prefix + "." + Name;
    }
}
