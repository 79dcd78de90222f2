namespace CylaVan.Services.Data;

/// <summary>
/// What show-level and episode-level cast rows share.
/// </summary>
public interface IActorLike
{
    string Name { get; set; }
    string? Character { get; set; }
    int BillingOrder { get; set; }
    string? ProfileImageUrl { get; set; }
}
