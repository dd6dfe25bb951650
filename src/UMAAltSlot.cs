/// <summary>
/// What a hair style becomes under a hat: a replacement mesh with its overlays (SlotData, whose
/// Name is empty when the overlays go on the head instead), and the overlay painted on the head
/// when the alt hair is hidden (AltOverlay, null when there is none).
/// </summary>
public class UMAAltSlot
{
    public UMASlot SlotData;
    public string AltOverlay;
}
