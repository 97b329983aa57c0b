using System; using System.Collections.Generic;
namespace TalvoVex.Native {
/// <summary>
/// The format and version fields must equal "talvovex-native-import" and 1, or ImportBrowser
/// rejects the file.
/// </summary>
public sealed class BrowserExport{public string format;public int version;public string installationId;public string licenseKey;public string trialKey;public List<BoothEvent> events;public List<BrowserMedia> media;public List<BrowserLayout> layouts;public List<BrowserLayout> backgrounds;}
public sealed class BrowserMedia{public string id;public string eventId;public string type;public string ext;public string data;public long createdAt;}
/// <summary>
/// Data holds a data URI, and only the part after the first comma is decoded.
/// </summary>
public sealed class BrowserLayout{public string eventId;public string data;}
}
