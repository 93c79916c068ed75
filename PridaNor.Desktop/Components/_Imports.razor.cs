/*
 * Declares a class whose Execute method does nothing at runtime.
 */
namespace PridaNor.Desktop.Components
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
