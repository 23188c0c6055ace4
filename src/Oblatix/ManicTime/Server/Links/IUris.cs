namespace Oblatix.ManicTime.Server.Links;

/// <summary>
/// Each member gives one href for the links that ApiHomeMiddleware lists.
/// </summary>
public interface IUris
{
    string Home();
    string Token();
    string Timelines();
    string Environments();
    string Screenshots();
    string TagCombinationList();
    string AvailableTagcombinationList();
    string ClientState();
    string ClientSettings();
}
