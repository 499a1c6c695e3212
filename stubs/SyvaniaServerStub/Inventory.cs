namespace Syvania.ServerStub;
public static partial class Program
{
    static void MapInventory(WebApplication app) { }
    static void MapDeals(WebApplication app) { }
    static void MapCommunication(WebApplication app) { }
}
