/*
 * Lists point-of-sale users and roles, each identified by a string ID, with roles also carrying a
 * group.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class POSUserDto
{
    public string User_ID { get; set; } = string.Empty;
    public string User_Name { get; set; } = string.Empty;
}

public class POSRoleDto
{
    public string Role_ID { get; set; } = string.Empty;
    public string Role_Name { get; set; } = string.Empty;
    public string Role_Group { get; set; } = string.Empty;
}
