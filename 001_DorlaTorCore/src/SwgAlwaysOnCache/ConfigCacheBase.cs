/*
 * Copies each public string property of a config object onto this instance through reflection,
 * protecting or unprotecting every value with StringProtection. Subclass constructors call these
 * helpers with a base-type instance as the source. Non-string properties are not copied here.
 */
using System;
using System.Linq;
using System.Reflection;
using DorlaTor.Core.Misc;

namespace DorlaTor.Core.SwgAlwaysOnCache;

public class ConfigCacheBase
{
    protected void EncryptAllStrings(object config)
    {
        // Properties come from the runtime subclass (for example GlobalConfigEncrypted) but are
        // declared on the base cache type, so reading them from config works.
        var properties = GetType().GetProperties();
        var propertiesOfTypeString = properties.Where(x => x.PropertyType == typeof(string));

        foreach (var pro in propertiesOfTypeString)
        {
            var val = pro.GetValue(config);
            pro.SetValue(this, StringProtection.Protect(val?.ToString()));
        }
    }
    
    protected void DecryptAllStrings(object config)
    {
        var properties = GetType().GetProperties();
        var propertiesOfTypeString = properties.Where(x => x.PropertyType == typeof(string));

        foreach (var pro in propertiesOfTypeString)
        {
            var val = pro.GetValue(config);
            try
            {
                // When Unprotect throws FormatException, the raw value is copied unchanged instead
                // of failing the whole load.
                pro.SetValue(this, StringProtection.Unprotect(val?.ToString()));
            }
            catch (FormatException)
            {
                pro.SetValue(this, val);
            }
        }
    }
}
