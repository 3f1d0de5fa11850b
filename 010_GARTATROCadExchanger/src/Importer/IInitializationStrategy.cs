/*
 * Declares a single-method contract for runtime initialization steps.
 */
namespace GARTATRO.CadExchanger.Importer
{
    public interface IInitializationStrategy
    {
        void Initialize();
    }
}
