namespace ServiceLib.Models.Entities;

/// <summary>A subscription and the traffic and expiry figures its Subscription-Userinfo header gave.</summary>
[Serializable]
public class SubItem
{
    public string Id { get; set; } = string.Empty;

    public string Remarks { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string? MoreUrl { get; set; }

    public string? ConvertTarget { get; set; }

    public long? SubUserinfoUpload { get; set; }

    public long? SubUserinfoDownload { get; set; }

    public long? SubUserinfoTotal { get; set; }

    /// <summary>Expiry as Unix seconds, as the header gives it.</summary>
    public long? SubUserinfoExpire { get; set; }

    /// <summary>When the figures were captured, in Unix milliseconds.</summary>
    public long? SubUserinfoUpdated { get; set; }
}
