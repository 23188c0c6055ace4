namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRole
{
    public const string Admin = "Admin";

    public int Id { get; set; }
    public string Name { get; set; }
    public Operation[] Operations { get; set; } = [];
    public int[] UserIds { get; set; } = [];
}
