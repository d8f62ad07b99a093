/*
 * Wraps a HostData record and forwards its display name and id; both getters need Data set first.
 */
using DalriVio.Core;

namespace DalriVio.ViewModels
{
    public class HostViewModel
    {
        public HostData Data { get; set; }
        public string DisplayName => Data.DisplayName;
        public long Id => Data.Id;

        public HostViewModel()
        {
        }
        public HostViewModel(HostData data)
        {
            Data = data;
        }
    }
}
