/*
 * Declares an interface with no members, so any class can implement it.
 */
namespace DbUp.Engine
{
    public interface IScriptPreprocessor
    {
    }
}
