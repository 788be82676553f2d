/*
 * Holds a visibility flag, a maximum and a current value for firmware write progress, starting
 * hidden at zero. Each setter returns the same instance, so calls chain, as in
 * SetVisibility(true).SetMaxValue(100).
 */
namespace EcoUpdater.Model
{
    public class FirmwareWriteProgressModel
    {
        public bool IsVisible { get; set; }
        public int MaxValue { get; set; }
        public int Value { get; set; }

        public FirmwareWriteProgressModel()
        {
            IsVisible = false;
            MaxValue = 0;
            Value = 0;
        }

        public FirmwareWriteProgressModel SetVisibility(bool isVisible)
        {
            IsVisible = isVisible;
            return this;
        }

        public FirmwareWriteProgressModel SetMaxValue(int value)
        {
            MaxValue = value;
            return this;
        }

        public FirmwareWriteProgressModel SetValue(int value)
        {
            Value = value;
            return this;
        }
    }
}
