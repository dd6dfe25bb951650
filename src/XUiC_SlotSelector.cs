using System;
using UnityEngine.Scripting;

/// <summary>
/// Steps through the equipment slots of a layer.
/// </summary>
[Preserve]
public class XUiC_SlotSelector : XUiC_Selector
{
	public event Action<int> OnSelectedSlotChanged;

	public override void Init()
	{
		base.Init();
		OnSelectedIndexChanged += _index => OnSelectedSlotChanged?.Invoke(_index);
	}
}
