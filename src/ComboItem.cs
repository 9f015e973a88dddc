namespace MobileDeviceManager
{
    /// <summary>Потребител или обект от ERP в падащите списъци на DeviceEditWindow.</summary>
    public class ComboItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }
}
