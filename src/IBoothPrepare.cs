/*
 * Declares a contract for types that have a parameterless preparation step.
 */
namespace DalraLia
{
	public interface IBoothPrepare
	{
		void Prepare();
	}
}
