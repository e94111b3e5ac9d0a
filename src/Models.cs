/*
 * Plain data holders for releases, install receipts, translation progress and settings, with no
 * behavior beyond field defaults.
 */
using System;
using System.Collections.Generic;

namespace ZALVIZO {
public class Release {
    public string id, version, title, download_url, file_name, published_at, platform; public long file_bytes;
}
public class Receipt {
    public string Version, Hash, Url, Published;
}
public class ProjectProgress { public decimal? translation_percent; }
public class Settings {
    public string Folder;
    /// <summary>
    /// Lookups ignore letter case, so "Mod" and "mod" share one receipt.
    /// </summary>
    public Dictionary<string, Receipt> Installs = new Dictionary<string, Receipt>(StringComparer.OrdinalIgnoreCase);
}
}
