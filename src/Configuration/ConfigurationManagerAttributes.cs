/*
 * Tags a setting for configuration managers. Jotunn reads IsAdminOnly to sync the setting from the
 * server and to let only admins change it.
 */
namespace VikingCodex.Configuration;

internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
