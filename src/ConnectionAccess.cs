/*
 * Holds an immutable name, password and administrator flag; ToString shows only the name.
 */
namespace BrireZa.Core;
public sealed class ConnectionAccess
{
    public ConnectionAccess(string name,string password,bool administrator){Name=name;Password=password;Administrator=administrator;}
    public string Name{get;} public string Password{get;} public bool Administrator{get;}
    public override string ToString()=>Name;
}
