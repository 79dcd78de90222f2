namespace CylaVan.Web.Security;

/// <summary>What a web account may do: a User browses and plays, an Admin also searches and queues downloads.</summary>
public enum WebRole
{
    User,
    Admin
}
