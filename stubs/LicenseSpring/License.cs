// Stand-in for the LicenseSpring client. The licence server always refuses here: no licence is ever stored,
// the server is never online, and activation and trials throw LicenseActivationException.
namespace LicenseSpring;

public class LicenseSpringException(string message) : Exception(message);
public class LicenseNotFoundException(string message) : LicenseSpringException(message);
public class LicenseDisabledException(string message) : LicenseSpringException(message);
public class LicenseInactiveException(string message) : LicenseSpringException(message);
public class LicenseExpiredException(string message) : LicenseSpringException(message);
public class LicenseActivationException(string message) : LicenseSpringException(message);

/// <summary>
/// This stub drops apiKey and sharedKey, whereas the LicenseSpring client keeps them and needs them
/// for its requests to the licence server.
/// </summary>
public class Configuration(string apiKey, string sharedKey, string productCode, string appName, string appVersion)
{
    public string ProductCode { get; } = productCode;
    public string AppName { get; } = appName;
    public string AppVersion { get; } = appVersion;
}

public class LicenseFileStorage
{
    public string LicenseFolderPath { get; set; }
}

public class Customer
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Company { get; set; }
    public string Country { get; set; }
}

public class LicenseID
{
    private LicenseID(string key) { Key = key; }
    public string Key { get; }
    public static LicenseID FromKey(string key) => new(key);
}

public interface ILicense
{
    string Key();
    bool IsTrial();
    DateTime ValidityPeriod();
    int DaysRemaining();
    int DaysPassedSinceLastCheck();
    DateTime LastCheckDate();
    Customer Owner();
    void LocalCheck();
    void Check(object installationFile, bool includeExpiredFeatures);
    void Deactivate(bool removeLocalData);
}

public interface ILicenseManager
{
    void Initialize(Configuration configuration, LicenseFileStorage storage);
    ILicense CurrentLicense();
    bool IsOnline(bool throwExceptions = false);
    ILicense ActivateLicense(LicenseID licenseId);
    LicenseID GetTrialLicense(Customer customer, string licensePolicy);
    void ClearLocalStorage();
}

public class LicenseManager : ILicenseManager
{
    private static readonly LicenseManager instance = new();
    private LicenseManager() { }
    public static LicenseManager GetInstance() => instance;
    public void Initialize(Configuration configuration, LicenseFileStorage storage) { }
    public ILicense CurrentLicense() => null;
    /// <summary>
    /// The stub ignores throwExceptions and returns false even when asked to throw, whereas the
    /// client throws instead of returning false when the server cannot be reached.
    /// </summary>
    public bool IsOnline(bool throwExceptions = false) => false;
    public ILicense ActivateLicense(LicenseID licenseId) => throw new LicenseActivationException("The licence server refused the activation.");
    public LicenseID GetTrialLicense(Customer customer, string licensePolicy) => throw new LicenseActivationException("The licence server refused the trial.");
    public void ClearLocalStorage() { }
}
