namespace ObdaVel.Model
{
  /// <summary>
  /// A kind of board and the avrdude values that flash it.
  /// </summary>
  public class BoardType
  {
    public string Name { get; set; }
    public string AvrdudeMicrocontroller { get; set; }
    public string FirmwareMethod { get; set; }
    public bool NeedsLowspeedTouch { get; set; }
  }
}
