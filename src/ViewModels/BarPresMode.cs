/*
 * Four bar presentation choices: all, first and last, middle, or selected.
 */
namespace DalriVio.ViewModels
{
   public enum BarPresMode
   {
      All,
      FirstLast,
      Middle,
      Select
   }
}
