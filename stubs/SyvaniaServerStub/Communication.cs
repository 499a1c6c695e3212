namespace Syvania.ServerStub;
public static partial class Program
{
    static void MapCommunication(WebApplication app) { }
}
