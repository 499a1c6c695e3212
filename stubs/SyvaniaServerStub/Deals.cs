namespace Syvania.ServerStub;
public static partial class Program
{
    static void MapDeals(WebApplication app) { }
    static void MapCommunication(WebApplication app) { }
}
