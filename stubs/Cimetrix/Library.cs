// Stand-in for the equipment-control host framework (Cimetrix), which cannot be had here:
// the service locator that hands every caller one shared service instance.
namespace Cimetrix.Library
{
    public static class ServiceLocator<TInterface, TImpl> where TImpl : TInterface, new()
    {
        private static readonly TImpl mInstance = new TImpl();

        public static TInterface Service
        {
            get { return mInstance; }
        }
    }
}
