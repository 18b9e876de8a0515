/*
 * Declares three int-backed enums for a network resource's display type, scope and type. Every
 * member has an explicit value, so casting to int gives those fixed numbers, and ResourceType
 * jumps from 2 to 8.
 */
namespace CalreLio
{
    public enum ResourceDisplaytype : int
    {
        Generic = 0,
        Domain = 1,
        Server = 2,
        Share = 3,
        File = 4,
        Group = 5,
        Network = 6,
        Root = 7,
        Shareadmin = 8,
        Directory = 9,
        Tree = 10,
        Ndscontainer = 11,
    }

    public enum ResourceScope : int
    {
        Connected = 1,
        GlobalNetwork = 2,
        Remembered = 3,
        Recent = 4,
        Context = 5,
    }

    public enum ResourceType : int
    {
        Any = 0,
        Disk = 1,
        Print = 2,
        Reserved = 8,
    }
}
