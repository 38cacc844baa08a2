// Stand-in for the interfaces of Railroader's mod loader (Railroader.Modding). The loader, here
// example/, creates the entry point, hands in the context with its logger and calls the lifecycle.
namespace Railroader.Modding
{
    public interface IModEntryPoint
    {
        void OnModLoad(IModContext context);
        void OnModUnload();
    }

    public interface IWorldLifecycle
    {
        void OnWorldLoad();
        void OnWorldUnload();
    }

    public interface IModContext
    {
        IModLogger Log { get; }
    }

    public interface IModLogger
    {
        void Error(string message);
    }
}
