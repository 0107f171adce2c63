namespace AutoIngest.Engine;

/// <summary>
/// A kind of place devices come from (drive letters, phones over MTP). The coordinator polls
/// every source and treats the devices it reports alike.
/// </summary>
public interface IDeviceSource
{
    string SourceName { get; }
    IEnumerable<DeviceIdentity> GetConnectedDevices();
}

/// <summary>
/// Lists a device's photos as local paths for one import, and removes an original once the
/// importer has checked its copy.
/// </summary>
public interface IPhotoProvider
{
    List<string> EnumeratePhotos();
    bool RemoveSource(string path);
}

/// <summary>
/// One connected device as a source reports it. Id is what the registry remembers; a provider
/// that is IDisposable is disposed by the coordinator after the import.
/// </summary>
public class DeviceIdentity
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Kind { get; set; } = "";
    public IPhotoProvider Photos { get; set; } = null!;
}

/// <summary>
/// The answer for a device that is not registered. Dismissed is what the coordinator assumes when
/// nobody answers.
/// </summary>
public enum UnknownDeviceResolution
{
    RegisterAndImport,
    ImportOnce,
    Ignore,
    Dismissed,
}
