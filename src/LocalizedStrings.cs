/*
 * Gives lazy access to a resource manager for this assembly and a culture that callers can set for
 * lookups, and GetMessage fetches one named string through both. The base name and the key both
 * come from ResourceStringTable.
 */
using System.Resources;
using System.Globalization;
using System.Diagnostics;
using System.CodeDom.Compiler;

[
GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0"), 
DebuggerNonUserCode()
]
internal sealed class LocalizedStrings
{
    #region Methods
    
    internal static System.Resources.ResourceManager GetResourceManager()
    {
        // The manager is built on the first call and cached in resourceManager, and every later
        // call returns that instance.
        if (object.ReferenceEquals(resourceManager, null))
        {
            System.Resources.ResourceManager manager = new System.Resources.ResourceManager(ResourceStringTable.LoadString(-800667159), typeof(LocalizedStrings).Assembly);
            resourceManager = manager;
        }

        return resourceManager;
    }
    
    internal static System.Globalization.CultureInfo GetCulture()
    {
        return resourceCulture;
    }
    
    internal static void SetCulture(System.Globalization.CultureInfo culture)
    {
        resourceCulture = culture;
    }
    
    internal static string GetMessage()
    {
        return GetResourceManager().GetString(ResourceStringTable.LoadString(-800667391), resourceCulture);
    }
    #endregion
    
    #region Fields
    /// <summary>
    /// Stays null until SetCulture runs, and ResourceManager.GetString with a null culture falls
    /// back to the current UI culture.
    /// </summary>
    private static System.Globalization.CultureInfo resourceCulture;
    
    private static System.Resources.ResourceManager resourceManager;
    #endregion
}
