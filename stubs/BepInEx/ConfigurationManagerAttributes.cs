// Stands in for the configuration-manager tool's per-setting attributes class (only what src sets).
public sealed class ConfigurationManagerAttributes
{
    /// <summary>Only an admin may change it on a server.</summary>
    public bool? IsAdminOnly;
    public bool? Browsable;
}
