using System;
using System.Globalization;
using UnityEngine.Scripting;

/// <summary>
/// Shows the DNA values of the archetype or profile being edited; each binding is a DNA name.
/// </summary>
[Preserve]
public class XUiC_ArchetypeDnaList : XUiController
{
	public override void Update(float _dt)
	{
		base.Update(_dt);

		if (IsDirty)
		{
			RefreshBindings();
			IsDirty = false;
		}
	}

	public override bool GetBindingValue(ref string _value, string _bindingName)
	{
		UMA.UMADnaHumanoid dna = ((XUiC_ArchetypesWindowGroup)windowGroup.Controller).Dna;
		int index = dna == null ? -1 : Array.IndexOf(dna.Names, _bindingName);
		if (index < 0)
			return false;

		_value = dna.Values[index].ToString("0.000", CultureInfo.InvariantCulture);
		return true;
	}
}
