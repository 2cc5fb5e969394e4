using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Process-wide settings loaded once from the agent's registry key and program data. GetInstance is
/// the intended entry point, so Initialize runs before the object is shared.
/// </summary>
internal sealed class MachineSettings : IAgentSettings
{
    #region Members

    private string _domain;
    private string _server;
    private string _region;
    private string _providerUrl;
    private int _logLevel;
    private string _licenseText;
    private string _machineFingerprint;
    private string _deviceFingerprint;
    private bool _isUpdaterDisabled;
    private bool _isVerbose;
    private string _ipAddress;
    private string _installId;
    private bool _isTaskEngineStopped;
    private static string _systemKey;

    /// <summary>
    /// These defaults stay in place when the registry value is missing or outside the range that
    /// ReadConfig accepts.
    /// </summary>
    private int _retryDelay = 2;
    private int _sessionMinutes = 5;

    #endregion

    public MachineSettings()
    {
    }

    private static object m_Padlock = new object();

    private static MachineSettings Instance = null;

    #region Public Properties

    public string GetDomain()
    {
        return _domain;
    }

    private void SetDomain(string value)
    {
        _domain = value;
    }

    public string GetServer()
    {
        return _server;
    }

    private void SetServer(string value)
    {
        _server = value;
    }

    public string GetRegion()
    {
        return _region;
    }

    private void SetRegion(string value)
    {
        _region = value;
    }

    public string GetProviderUrl()
    {
        return _providerUrl;
    }

    private void SetProviderUrl(string value)
    {
        _providerUrl = value;
    }

    public int GetLogLevel()
    {
        return _logLevel;
    }

    private void SetLogLevel(int value)
    {
        _logLevel = value;
    }

    public string GetLicenseText()
    {
        return _licenseText;
    }

    private void SetLicenseText(string value)
    {
        _licenseText = value;
    }

    public string GetMachineFingerprint()
    {
        return _machineFingerprint;
    }

    private void SetMachineFingerprint(string value)
    {
        _machineFingerprint = value;
    }

    public string GetDeviceFingerprint()
    {
        return _deviceFingerprint;
    }

    private void SetDeviceFingerprint(string value)
    {
        _deviceFingerprint = value;
    }

    public int GetRetryDelay()
    {
        return _retryDelay;
    }

    private void SetRetryDelay(int value)
    {
        _retryDelay = value;
    }

    public int GetSessionMinutes()
    {
        return _sessionMinutes;
    }

    private void SetSessionMinutes(int value)
    {
        _sessionMinutes = value;
    }

    public bool GetIsUpdaterDisabled()
    {
        return _isUpdaterDisabled;
    }

    public void SetIsUpdaterDisabled(bool value)
    {
        _isUpdaterDisabled = value;
    }

    public bool GetIsVerbose()
    {
        return _isVerbose;
    }

    public void SetIsVerbose(bool value)
    {
        _isVerbose = value;
    }

    public string GetInstallId()
    {
        return _installId;
    }

    private void SetInstallId(string value)
    {
        _installId = value;
    }

    #endregion

    #region functions

    /// <summary>
    /// Double-checked lock. Instance is assigned only after Initialize returns, so other threads
    /// never see a half-loaded object. If Initialize throws, Instance stays null and the next call
    /// tries again.
    /// </summary>
    public static MachineSettings GetInstance()
    {
        if(Instance != null)
            return Instance;

        lock(m_Padlock)
        {
            if(Instance == null)
            {
                MachineSettings settings = new MachineSettings();
                settings.Initialize();
                Instance = settings;
            }
        }
        return Instance;
    }

    /// <summary>
    /// A successful lookup is cached, including an empty result. An exception returns empty without
    /// caching, so a later call retries.
    /// </summary>
    public string GetIpAddress()
    {
        if(_ipAddress == null)
        {
            try
            {
                _ipAddress = RetrieveClientIp();
            }
            catch
            {
                return string.Empty;
            }
        }
        return _ipAddress;
    }

    private static string RetrieveClientIp()
    {
        UnicastIPAddressInformation ipAddress = null;
        foreach(NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if(adapter.OperationalStatus == OperationalStatus.Up)
            {
                IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
                if(adapterProperties.GatewayAddresses.Count == 0)
                    continue; // skip point-to-point links

                foreach(var address in adapterProperties.UnicastAddresses)
                {
                    if((address.Address.AddressFamily == AddressFamily.InterNetwork) && !IPAddress.IsLoopback(address.Address))
                    {
                        if(!address.IsDnsEligible)
                        {
                            if(ipAddress == null)
                                ipAddress = address;
                        }
                        else if(address.PrefixOrigin != PrefixOrigin.Dhcp)
                        {
                            if(ipAddress == null || !ipAddress.IsDnsEligible)
                                ipAddress = address;
                        }
                        else
                        {
                            return address.Address.ToString();
                        }
                    }
                }
            }
        }
        if(ipAddress == null)
        {
            return string.Empty;
        }
        return ipAddress.Address.ToString();
    }

    /// <summary>
    /// ReadConfig must run before EnsureInstallId, because an id already in the registry stops
    /// EnsureInstallId from loading or generating one.
    /// </summary>
    private void Initialize()
    {
        // read all config
        ReadConfig();

        LoadLicenseText();

        EnsureInstallId();

        // client fingerprint
        SetMachineFingerprint(ComputeMachineFingerprint());

        SetDeviceFingerprint(ComputeDeviceFingerprint());
    }

    private void ReadConfig()
    {
        // A missing key throws out of Initialize, so GetInstance fails and leaves no instance.
        using(RegistryKey agentKey = Registry.LocalMachine.OpenSubKey(StringTable.Get(849649825)))
        {
            if(agentKey == null)
                throw new Exception(StringTable.Get(849649153));

            SetDomain((string)agentKey.GetValue(StringTable.Get(849649332), string.Empty));
            SetServer((string)agentKey.GetValue(StringTable.Get(849649313), string.Empty));
            SetRegion((string)agentKey.GetValue(StringTable.Get(849654584), string.Empty));
            // The fallback is the same default that NormalizeProviderUrl later passes to
            // PathNormalizer.NormalizePath.
            SetProviderUrl((string)agentKey.GetValue(StringTable.Get(849649302), StringTable.Get(849651906)));
            NormalizeProviderUrl();

            SetLogLevel(GetValue(agentKey, StringTable.Get(849649285), 3, false));

            // This value sets the retry delay. Only 1..119 is accepted; 0, negatives and 120 or
            // more keep the default of 2.
            int retryDelay = this.GetValue(agentKey, StringTable.Get(849649521), 2, false);
            if(retryDelay > 0 && retryDelay < 120)
                SetRetryDelay(retryDelay);

            // Only 1..59 is accepted; anything else keeps the default of 5.
            int sessionMinutes = this.GetValue(agentKey, StringTable.Get(849649491), 5, false);
            if(sessionMinutes > 0 && sessionMinutes < 60)
                SetSessionMinutes(sessionMinutes);

            // Any nonzero value sets the flag. Zero or a missing value leaves it false on a fresh
            // instance.
            if(this.GetValue(agentKey, StringTable.Get(849649467), 0, false) != 0)
                this.SetIsUpdaterDisabled(true);

            if(this.GetValue(agentKey, StringTable.Get(849649424), 0, false) != 0)
                this.SetIsVerbose(true);

            // A non-string or empty value is ignored, which leaves EnsureInstallId to supply the
            // id.
            string installId = agentKey.GetValue(StringTable.Get(849649420), null) as string;
            if(!string.IsNullOrEmpty(installId))
                SetInstallId(installId);
        }
    }

    /// <summary>
    /// A missing file only logs a warning and leaves the license text null. A read error on an
    /// existing file throws out of Initialize. The bytes are decoded as ASCII, so non-ASCII bytes
    /// become '?'.
    /// </summary>
    private void LoadLicenseText()
    {
        FileInfo licenseFile = new FileInfo(TryToGetCredentialFile());
        if(licenseFile.Exists)
        {
            byte[] data = File.ReadAllBytes(licenseFile.FullName);
            SetLicenseText(Encoding.ASCII.GetString(data));
            return;
        }
        Logger.LogWarning(StringTable.Get(849649642));
    }

    private static string TryToGetCredentialFile()
    {
        return BuildProgramDataPath(StringTable.Get(849649569));
    }

    public static string BuildProgramDataPath(string fileName)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.Get(849649880), StringTable.Get(849649558), fileName);
    }

    private void NormalizeProviderUrl()
    {
        SetProviderUrl(PathNormalizer.NormalizePath(GetProviderUrl(), StringTable.Get(849651906)));
    }

    /// <summary>
    /// A REG_DWORD is used as is. A string is trimmed of '#' and spaces and then parsed, e.g. "# 30
    /// " gives 30. Any other registry type, or an unparsable string, yields defaultVal. A missing
    /// value comes back as the boxed default. justInTime only controls logging.
    /// </summary>
    private int GetValue(RegistryKey key, string propName, int defaultVal, bool justInTime)
    {
        int value = defaultVal;
        object obj = key.GetValue(propName, defaultVal);

        if(obj == null)
        {
            if(justInTime)
                Logger.LogInfo(StringTable.Get(849649536) + propName + StringTable.Get(849648748));

            return value;
        }

        if(obj.GetType() == typeof(int))
        {
            value = (int)obj;
        }
        else if(obj.GetType() == typeof(string))
        {
            if(justInTime)
                Logger.LogInfo(string.Format(StringTable.Get(849648716), propName, obj));

            string strValue = (string)obj;
            char[] remove = new char[] { '#', ' ' };
            strValue = strValue.Trim(remove);
            int tryValue;
            if(int.TryParse(strValue, out tryValue))
            {
                value = tryValue;
            }
            else if(justInTime)
            {
                Logger.LogWarning(StringTable.Get(849648665) + propName + StringTable.Get(849648853));
            }
        }
        else if(justInTime)
        {
            Logger.LogWarning(StringTable.Get(849648844) + propName + StringTable.Get(849648853));
        }

        return value;
    }

    /// <summary>
    /// Errors, including a missing key or no write access, are logged and swallowed, so callers get
    /// no failure signal.
    /// </summary>
    public void WriteRegistryValue(string name, object value)
    {
        try
        {
            using(RegistryKey agentKey = Registry.LocalMachine.OpenSubKey(StringTable.Get(849649825), true))
            {
                if(agentKey == null)
                    throw new Exception(StringTable.Get(849648796));

                agentKey.SetValue(name, value);
            }
        }
        catch(Exception e)
        {
            Logger.LogError(StringTable.Get(849648948) + name, e);
        }
    }

    public void DeleteRegistryValue(string name)
    {
        try
        {
            using(RegistryKey agentKey = Registry.LocalMachine.OpenSubKey(StringTable.Get(849649825), true))
            {
                if(agentKey == null)
                    throw new Exception(StringTable.Get(849648796));

                // With false, an absent value does not throw.
                agentKey.DeleteValue(name, false);
            }
        }
        catch(Exception e)
        {
            Logger.LogError(StringTable.Get(849648943) + name, e);
        }
    }

    /// <summary>
    /// Builds a complete fresh instance but copies only the license text and region into the shared
    /// Instance; other settings stay as first loaded. Initialize repeats its side effects,
    /// including writing the install id when the registry lacks one. Returns true on a change and
    /// also on any failure. _isTaskEngineStopped makes the error log once per failure streak and
    /// the recovery log once.
    /// </summary>
    public bool ReloadIfChanged()
    {
        try
        {
            MachineSettings checkHash = new MachineSettings();
            checkHash.Initialize();

            bool hashChanged = checkHash.GetLicenseText() != Instance.GetLicenseText()
                || checkHash.GetRegion() != Instance.GetRegion();

            if(hashChanged)
            {
                Instance.SetLicenseText(checkHash.GetLicenseText());
                Instance.SetRegion(checkHash.GetRegion());
            }

            if(_isTaskEngineStopped)
            {
                _isTaskEngineStopped = false;
                Logger.LogInfo(StringTable.Get(849648899));
            }

            return hashChanged;
        }
        catch(Exception e)
        {
            // log once
            if(!_isTaskEngineStopped)
            {
                _isTaskEngineStopped = true;
                Logger.LogError(StringTable.Get(849649097), e);
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the named property of the first matching WMI row. Returns null when there is no row
    /// or the property is not a string.
    /// </summary>
    private static string GetWmiMachineId(string className, string propertyName)
    {
        using(System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(StringTable.Get(849649039) + propertyName + StringTable.Get(849648253) + className))
        {
            using(var rows = searcher.Get().GetEnumerator())
            {
                //each item is the first and only row identified by the class and property names
                if(rows.MoveNext())
                    return rows.Current.GetPropertyValue(propertyName) as string;
            }
        }
        return null;
    }

    /// <summary>
    /// Sources are tried in order: registry, then the id file in program data, then a new GUID. The
    /// result is always written back to the registry, so later loads read it from there.
    /// </summary>
    private void EnsureInstallId()
    {
        if(string.IsNullOrEmpty(GetInstallId()))
        {
            string customId = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.Get(849649880), StringTable.Get(849648226));
            if(File.Exists(customId))
            {
                try
                {
                    string content = File.ReadAllText(customId);
                    SetInstallId(content);
                }
                catch
                {
                    Logger.LogInfo(StringTable.Get(849648221) + customId);
                }
            }

            if(string.IsNullOrEmpty(GetInstallId()))
            {
                SetInstallId(Guid.NewGuid().ToString(StringTable.Get(849648203)));
            }

            this.WriteRegistryValue(StringTable.Get(849649420), GetInstallId());
        }
    }

    /// <summary>
    /// Null parts append nothing. Changing any input, or the order in which parts are appended,
    /// changes the fingerprint. BitConverter emits upper-case hex, and this result keeps upper
    /// case, unlike the device fingerprint.
    /// </summary>
    public static string ComputeMachineFingerprint()
    {
        string machineName = GetWmiMachineId(StringTable.Get(849648179), StringTable.Get(849648169));
        string uuid = GetWmiMachineId(StringTable.Get(849648155), StringTable.Get(849648369));
        string serialNumber = GetWmiMachineId(StringTable.Get(849648364), StringTable.Get(849648334));

        // determine windows type: server vs workstation
        string winId = string.Empty;
        using(RegistryKey key = Registry.LocalMachine.OpenSubKey(StringTable.Get(849648305)))
        {
            if(key != null)
                winId = (string)key.GetValue(StringTable.Get(849648287));
        }

        StringBuilder fingerPrint = new StringBuilder();
        fingerPrint.Append(machineName).Append(uuid).Append(serialNumber).Append(winId);

        string customId = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.Get(849649880), StringTable.Get(849648226));
        if(File.Exists(customId))
        {
            try
            {
                string content = File.ReadAllText(customId);
                fingerPrint.Append(content);
            }
            catch { }
        }
        HashAlgorithm hashProvider = HashAlgorithm.Create(StringTable.Get(849648265));
        return BitConverter.ToString(hashProvider.ComputeHash(Encoding.UTF8.GetBytes(fingerPrint.ToString()))).Replace(StringTable.Get(849655415), string.Empty);
    }

    /// <summary>
    /// Unlike the machine fingerprint, this one leaves out the id file, so editing that file does
    /// not change it. The result is lower-cased.
    /// </summary>
    private static string ComputeDeviceFingerprint()
    {
        string productId = GetWmiMachineId(StringTable.Get(849648510), StringTable.Get(849648369));
        string uuid = GetWmiMachineId(StringTable.Get(849648155), StringTable.Get(849648369));
        string serialNumber = GetWmiMachineId(StringTable.Get(849648364), StringTable.Get(849648334));

        string winId = string.Empty;
        using(RegistryKey key = Registry.LocalMachine.OpenSubKey(StringTable.Get(849648305)))
        {
            if(key != null)
                winId = (string)key.GetValue(StringTable.Get(849648287));
        }

        StringBuilder deviceInfo = new StringBuilder();
        deviceInfo.Append(productId);
        deviceInfo.Append(uuid);
        deviceInfo.Append(serialNumber);
        deviceInfo.Append(winId);
        HashAlgorithm hashProvider = HashAlgorithm.Create(StringTable.Get(849648265));
        return BitConverter.ToString(hashProvider.ComputeHash(Encoding.UTF8.GetBytes(deviceInfo.ToString()))).Replace(StringTable.Get(849655415), string.Empty).ToLower();
    }

    /// <summary>
    /// Cached in a static field without a lock. Concurrent first calls may each query WMI, but they
    /// store the same value. The name is cut at the first '|', e.g. "abc|def" gives "abc".
    /// </summary>
    public static string GetSystemKey()
    {
        if(_systemKey != null)
        {
            return _systemKey;
        }

        string mviName = GetWmiMachineId(StringTable.Get(849648468), StringTable.Get(849648456));
        int separator = mviName.IndexOf('|');
        if(separator != -1)
            mviName = mviName.Substring(0, separator);

        string mviUuid = GetWmiMachineId(StringTable.Get(849648468), StringTable.Get(849648435));

        _systemKey = mviName + StringTable.Get(849657491) + mviUuid;
        return _systemKey;
    }

    public string ReadDomain()
    {
        return this.GetDomain();
    }

    public string ReadServer()
    {
        return GetServer();
    }

    public string ReadMachineFingerprint()
    {
        return GetMachineFingerprint();
    }

    public string ReadRegion()
    {
        return GetRegion();
    }

    public string GetAgentName()
    {
        return StringTable.Get(849654132);
    }

    #endregion
}
