/*
 * Turns one root folder into the three licensing state file paths; the factories place that root
 * under the user's local application data, with separate production and QA folders.
 */
using System.IO;

namespace RetailManager.Desktop.Licensing;

public sealed class LicensingPaths : ILicensingPathProvider
{
    /// <summary>
    /// The root is kept as given, and each path property combines it anew on every read.
    /// </summary>
    public LicensingPaths(string root) => Root = root;
    public string Root { get; }
    public string TrialStatePath => Path.Combine(Root, "trial-state.dat");
    public string PaidLicenseTimeStatePath => Path.Combine(Root, "paid-license-time.dat");
    public string LicenseTokenPath => Path.Combine(Root, "license.sllc");
    public static LicensingPaths CreateProduction() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYVATIA", "Sellora", "Licensing"));
    public static LicensingPaths CreateQa() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYVATIA", "Sellora", "Licensing-QA"));
}
