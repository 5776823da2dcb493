namespace GalbeLix.Controls.AutoCompleteTextBox
{
  /// <summary>
  /// Enum for icon placement.
  /// </summary>
  public enum IconPlacement
  {
    /// <summary>
    /// To the left side with the SearchIconMargin applied.
    /// </summary>
    Left,

    /// <summary>
    /// To the right side with the SearchIconMargin applied.
    /// </summary>
    Right
  }
}
