/*
 * Contracts for registering types under string identifiers and creating instances from them.
 */
namespace VellaTia.Common
{
    public interface IFactory
    {
        void Register<TSpec>(string typeId) where TSpec : class, new();
        TIface Find<TIface>(string typeId) where TIface : class;
    }

    /// <summary>
    /// Here the result type is fixed per factory rather than chosen on each lookup.
    /// </summary>
    public interface IFactory<TIface>
    {
        void Register<TSpec>(string typeId) where TSpec : TIface, new();
        TIface Find(string typeId);
    }
}
