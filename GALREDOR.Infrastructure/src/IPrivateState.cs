/*
 * Declares named, typed reads and writes of private state values.
 */
namespace GALREDOR.Infrastructure;

public interface IPrivateState
{
    T Read<T>(string name) where T : class;
    void Write<T>(string name, T value);
}
