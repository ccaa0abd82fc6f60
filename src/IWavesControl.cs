/*
 * These are the contracts between the UI controls and APIConnector: integer and boolean controls
 * expose a Value and a ValueChanged event that APIConnector writes back, and meters take whole
 * float arrays.
 */
namespace WelmeTia
{
    public delegate void IntValueChangedDelegate(IWavesControlInt sender, int value);
    public delegate void BoolValueChangedDelegate(IWavesControlBool sender, bool value);

    public interface IWavesControlInt
    {
        double Resolution { get; set; }
        int Value { get; set; }
        event IntValueChangedDelegate ValueChanged;
    }

    public interface IWavesControlBool
    {
        double Resolution { get; set; }
        bool Value { get; set; }
        event BoolValueChangedDelegate ValueChanged;
    }

    public interface IWavesMeter
    {
        double Resolution { get; set; }
        void SetMeterValues(float[] values);
    }
}
