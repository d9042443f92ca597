/*
 * Declares the two members, Run and Shutdown, that a service implements.
 */
namespace OCAPIServer
{
    public interface IService
    {
        void Run();
        void Shutdown();
    }
}
