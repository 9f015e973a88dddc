namespace MobileDeviceManager.Services
{
    public partial class ApiService
    {
    }
}
