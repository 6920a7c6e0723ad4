namespace ServiceLib.Models.Dto;

/// <summary>A profile row as the server list shows it.</summary>
public class ProfileItemModel
{
    public string IndexId { get; set; } = string.Empty;

    public string Remarks { get; set; } = string.Empty;

    public string SubRemarks { get; set; } = string.Empty;

    public bool IsActive { get; set; }
}
