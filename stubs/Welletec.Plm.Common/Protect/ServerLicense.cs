// Stand-in for the licence server client of the maker's shared library Welletec.Plm.Common.
// The licence server always refuses: Acquire throws and IsLicenseAcquired is never true.
namespace Welletec.Plm.Common.Protect
{
    public class ServerLicense : IDisposable
    {
        private readonly int _licenceNumber;

        public ServerLicense(int licenceNumber)
        {
            _licenceNumber = licenceNumber;
            Status = $"Licence {licenceNumber} is not acquired";
        }

        public bool IsLicenseAcquired => false;

        public string Status { get; private set; }

        public void Acquire()
        {
            Status = $"Licence {_licenceNumber} was refused by the licence server";
            throw new InvalidOperationException(Status);
        }

        public void Release()
        {
        }

        public void Dispose()
        {
        }
    }
}
