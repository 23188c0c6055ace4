#region --- License Class ---

/// <summary>
/// License class that represents a valid license
/// </summary>
internal class EmbeddedLicense : System.ComponentModel.License
{
    #region --- Member Variables ---

    //store the license key and quantity
    private string _licenseKey;
    private int    _quantity;
    private string _name;

    #endregion // End Member Variables
    
    #region --- Constructor ---

    /// <summary>
    /// Construct a License
    /// </summary>
    /// <param name="licenseKey">the license key</param>
    /// <param name="quantity">the quantity licensed</param>
    /// <param name="licenseName">the name of the licensee</param>
    public EmbeddedLicense(string licenseKey, int quantity, string licenseName)
    {
        _licenseKey    = licenseKey;
        _quantity      = quantity;
        _name          = licenseName;
    }

    #endregion // End Constructor

    #region --- Overrides ---

    /// <summary>
    /// Return the license key
    /// </summary>
    public override string LicenseKey
    {
        get {return _licenseKey;}
    }
    /// <summary>
    /// Owner holds the licensee name that was passed to the constructor.
    /// </summary>
    public string Owner
    {
        get {return _name;}
    }
    /// <summary>
    /// SeatCount is the licensed quantity passed in at construction.
    /// </summary>
    public int SeatCount
    {
        get {return _quantity;}
    }
    /// <summary>
    /// There is nothing to release, since the object only holds strings and an int.
    /// </summary>
    public override void Dispose()
    {
      
    }
    #endregion // End Overrides

}
#endregion // End License Class
