namespace SolroVan.Photometer.Data
{
    /// <summary>
    /// Product family codes as stored in the device-information family byte.
    /// </summary>
    public enum ProductFamily
    {
        Unknown = 0,               //unknown product
        LuxMeter = 1,              //illuminance meter
        LuminanceMeter = 2,        //luminance meter
        Colorimeter = 3,           //colorimeter
    }
}
