using System;
using UnityEngine.Scripting;

/// <summary>
/// Steps through the recipe layers, EModelUMA.MAX_LAYERS of them.
/// </summary>
[Preserve]
public class XUiC_LayerSelector : XUiC_Selector
{
	public event Action<int> OnSelectedLayerChanged;

	public override void Init()
	{
		base.Init();
		OnSelectedIndexChanged += _index => OnSelectedLayerChanged?.Invoke(_index);
	}
}
