/*
 * Drives a character appearance editor that works on one of two targets: an archetype whose name
 * matches the current profile name, or, failing that, the saved player profile itself. OnOpen
 * decides which target applies, and each handler then checks IsPlayerProfile or playerProfile
 * before touching data. Every selector, combo box and colour picker writes straight into the
 * active target and then calls RegeneratePreview so the preview window redraws. HasChanges tracks
 * unsaved edits until Apply writes them back through ProfileSDF or Archetypes. Randomize rolls new
 * colours, styles and body values into the player profile and pushes them back into the controls.
 */
using System;
using System.Collections.Generic;
using UMA;
using UnityEngine;
using UnityEngine.Scripting;

[Preserve]
public class XUiC_ArchetypesWindowGroup : XUiController
{
	/// <summary>
	/// Each style array ends with "none". UpdateHairLists and updateControlsFromProfile fall back
	/// to the last element, so an unknown or empty style name always shows as "none".
	/// </summary>
	private readonly string[] EyebrowSelectionsFemale = new string[]
	{
		"f_eyebrows_curve",
		"f_eyebrows_flat",
		"f_eyebrows_round",
		"f_eyebrows_angled",
		"none"
	};

	private readonly string[] EyebrowSelectionsMale = new string[]
	{
		"m_eyebrows_curve",
		"m_eyebrows_flat",
		"m_eyebrows_round",
		"m_eyebrows_angled",
		"none"
	};

	private readonly string[] HairSelectionsFemale = new string[]
	{
		"female_base_hair",
		"female_shaggy_hair",
		"female_mohawk",
		"unisex_hair_dreads",
		"unisex_hair_afro",
		"female_hair_bun",
		"female_hair_buns",
		"female_hair_choppy",
		"female_hair_long",
		"female_hair_ponytail03",
		"female_hair_edgy",
		"female_sideshave_hair",
		"female_hair_shaggy02",
		"female_ponytail",
		"unisex_hair_raider",
		"unisex_viking_braid",
		"none"
	};

	private readonly string[] HairSelectionsMale = new string[]
	{
		"male_base_hair",
		"male_shaggy_hair",
		"male_mohawk",
		"unisex_hair_dreads",
		"unisex_hair_afro",
		"male_hair_short_shaggy",
		"male_hair_pomp",
		"male_hair_long_pomp",
		"male_hair_bun",
		"unisex_hair_raider",
		"male_hair_sideshave_longtop",
		"unisex_viking_braid",
		"none"
	};

	/// <summary>
	/// Only one beard list exists. updateControlsFromProfile loads it for both sexes, and switching
	/// to female forces its last entry, "none".
	/// </summary>
	private readonly string[] BeardSelectionsMale = new string[]
	{
		"male_lawman_mustache",
		"male_shaggy_beard",
		"male_shaggy_goatee",
		"male_spaniard_goatee",
		"male_regent_mustache",
		"male_beard_long_handlebar",
		"male_beard_walrus",
		"male_beast_beard",
		"male_mountain_man_beard",
		"male_wizard_beard",
		"none"
	};

	public List<UMASlot> slotList;
	private XUiC_ArchetypePreviewWindow ArchetypePreviewWindow;
	private XUiC_ArchetypeDnaList ArchetypeDnaList;

	public PlayerProfile playerProfile;
	/// <summary>
	/// Set by every edit handler and by Randomize. Cleared by OnOpen and by the Apply button,
	/// whether or not anything was written.
	/// </summary>
	public bool HasChanges;

	private XUiC_SimpleButton btnBack;
	private XUiC_SimpleButton btnRandomize;
	private XUiC_SimpleButton btnApply;
	
	private XUiC_SlotSelector slotSelector;
	private XUiC_LayerSelector layerSelector;
	private XUiC_Selector overlayIndexSelector;
	private XUiC_ColorPicker colorPicker;
	private XUiC_ComboBoxList<HairName> cbxHairStyle;
	private XUiC_ComboBoxList<HairName> cbxEyebrowStyle;
	private XUiC_ComboBoxList<HairName> cbxFacialHairStyle;
	private XUiC_ComboBoxEnum<EColorSlot> cbxColorSlot;
	private XUiC_ComboBoxBool cbxMale;
	private XUiC_ColorPicker colorProfile;

	/// <summary>
	/// Holds the result of Clone() on the stored archetype, so edits stay on this copy until Apply
	/// calls SetArchetype.
	/// </summary>
	public Archetype archetype { get; private set; }

	public bool IsLoaded => archetype != null || playerProfile != null;
	public bool IsPlayerProfile => playerProfile != null;

	/// <summary>
	/// Returns null until OnOpen has picked a target. The player profile wins when both would be
	/// set.
	/// </summary>
	public UMADnaHumanoid Dna
	{
		get
		{
			if (!IsLoaded)
				return null;
			return IsPlayerProfile ? playerProfile.Dna : archetype.Dna;
		}
	}

	private bool IsMale
	{
		get
		{
			if (!IsLoaded)
				return false;
			return IsPlayerProfile ? playerProfile.IsMale : archetype.IsMale;
		}
	}

	/// <summary>
	/// Compared against (int)EquipmentSlot, EquipmentLayer and the Colors/Textures index of the
	/// archetype's slot entries to find the slot being edited.
	/// </summary>
	private int selectedSlot;
	private int selectedLayer;
	private int selectedOverlayIndex;
	private XUiV_Label slotName;
	private XUiV_Label overlayName;

	/// <summary>
	/// Palettes filled in Init from one-row textures and used only by the Randomize button.
	/// </summary>
	private Color[] SkinColors;
	private Color[] HairColors;
	private Color[] EyebrowColors;
	private Color[] EyeColors;

	/// <summary>
	/// Runs once. It loads the palettes, finds the child controls and subscribes every handler, so
	/// the handlers can assume these fields are set.
	/// </summary>
	public override void Init()
	{
		base.Init();

		// Load default color arrays.
		initColorsList("Textures/UI/skinColors", ref SkinColors);
		initColorsList("Textures/UI/hairColors", ref HairColors);
		initColorsList("Textures/UI/eyeColors", ref EyeColors);
		// Eyebrow colours come from the same texture as hair colours.
		initColorsList("Textures/UI/hairColors", ref EyebrowColors);

		ArchetypePreviewWindow = this.GetChildByType<XUiC_ArchetypePreviewWindow>();
		ArchetypeDnaList = this.GetChildByType<XUiC_ArchetypeDnaList>();

		slotSelector = this.GetChildByType<XUiC_SlotSelector>();

		if (slotSelector != null)
		{
			slotSelector.OnSelectedSlotChanged += SlotSelector_OnSelectedSlotChanged;
		}

		layerSelector = this.GetChildByType<XUiC_LayerSelector>();

		if (layerSelector != null)
		{
			layerSelector.OnSelectedLayerChanged += LayerSelector_OnSelectedLayerChanged;
		}

		XUiController overlaySelectorController = GetChildById("overlaySelector");

		if (overlaySelectorController is XUiC_Selector overlaySelector)
		{
			overlayIndexSelector = overlaySelector;
			overlayIndexSelector.OnSelectedIndexChanged += OverlaySelector_OnSelectedIndexChanged;
		}

		colorPicker = GetChildById("colorSlot").GetChildByType<XUiC_ColorPicker>();

		if (colorPicker != null)
		{
			colorPicker.OnSelectedColorChanged += ColorPicker_OnSelectedColorChanged;
		}

		// Slot and Overlay Name fields that will display the name of the currently selected
		// clothing slot and the overlay texture or color.
		XUiController slotNameController = GetChildById("slotName");

		if (slotNameController != null && slotNameController.ViewComponent is XUiV_Label)
			slotName = (XUiV_Label)slotNameController.ViewComponent;

		XUiController overlayNameController = GetChildById("overlayName");

		if (overlayNameController != null && overlayNameController.ViewComponent is XUiV_Label)
			overlayName = (XUiV_Label)overlayNameController.ViewComponent;

		// "Player specific" controls
		this.cbxMale = this.GetChildByType<XUiC_ComboBoxBool>();
		this.cbxMale.OnValueChanged += CbxMale_OnValueChanged;

		this.colorProfile = this.GetChildById("colorProfile").GetChildByType<XUiC_ColorPicker>();
		if (this.colorProfile != null)
		{
			this.colorProfile.OnSelectedColorChanged += ColorProfile_OnSelectedColorChanged;
		}

		this.cbxColorSlot = this.GetChildByType<XUiC_ComboBoxEnum<EColorSlot>>();
		this.cbxColorSlot.OnValueChanged += this.CbxColorSlot_OnValueChanged;

		this.cbxHairStyle = this.GetChildById("cbxHairStyle").GetChildByType<XUiC_ComboBoxList<HairName>>();
		this.cbxHairStyle.OnValueChanged += CbxHairStyle_OnValueChanged;

		this.cbxEyebrowStyle = this.GetChildById("cbxEyebrowStyle").GetChildByType<XUiC_ComboBoxList<HairName>>();
		this.cbxEyebrowStyle.OnValueChanged += CbxEyebrowStyle_OnValueChanged;

		this.cbxFacialHairStyle = this.GetChildById("cbxFacialHairStyle").GetChildByType<XUiC_ComboBoxList<HairName>>();
		this.cbxFacialHairStyle.OnValueChanged += this.CbxFacialHairStyle_OnValueChanged;


		btnBack = (XUiC_SimpleButton)GetChildById("btnBack");
		btnRandomize = (XUiC_SimpleButton)GetChildById("btnRandomize");
		btnApply = (XUiC_SimpleButton)GetChildById("btnApply");

		btnBack.OnPressed += CancelButton_OnPress;
		btnRandomize.OnPressed += BtnRandomize_OnOnPressed;
		btnApply.OnPressed += SaveButton_OnPress;
	}

	/// <summary>
	/// Reads one colour per pixel column from row 0 of the texture, then unloads the texture. For
	/// example, a texture 12 pixels wide gives an array of 12 colours. The ref parameter lets the
	/// method replace the caller's field with the new array.
	/// </summary>
	private void initColorsList(string _colorTexResource, ref Color[] _colorArray)
	{
		Texture2D colorTex = Resources.Load(_colorTexResource) as Texture2D;
		_colorArray = new Color[colorTex.width];

		for (int i = 0; i < _colorArray.Length; i++)
		{
			_colorArray[i] = colorTex.GetPixel(i, 0);
		}

		Resources.UnloadAsset(colorTex);
	}

	/// <summary>
	/// Only reachable in player-profile mode, since it writes to playerProfile. Changing sex also
	/// switches the base archetype name and rebuilds the hair and eyebrow lists from that sex's
	/// arrays.
	/// </summary>
	private void CbxMale_OnValueChanged(XUiController _sender, bool _oldValue, bool _newValue)
	{
		this.IsDirty = true;

		this.playerProfile.IsMale = _newValue;

		// When switching to female, the last beard entry ("none") is selected. The beard handler
		// is then called directly so BeardName is cleared to "".
		if (!_newValue)
		{
			this.cbxFacialHairStyle.SelectedIndex = this.cbxFacialHairStyle.Elements.Count - 1;
			this.CbxFacialHairStyle_OnValueChanged(this, this.cbxFacialHairStyle.Value, this.cbxFacialHairStyle.Value);
		}

		this.playerProfile.Archetype = _newValue ? "BaseMale" : "BaseFemale";

		// IsMale reads the profile, which was updated above, so the lists match the new sex.
		this.UpdateHairLists(this.cbxHairStyle, this.IsMale ? this.HairSelectionsMale : this.HairSelectionsFemale, "dnaHair_");
		this.UpdateHairLists(this.cbxEyebrowStyle, this.IsMale ? this.EyebrowSelectionsMale : this.EyebrowSelectionsFemale, "dnaEyebrow_");

		RegeneratePreview();
		this.HasChanges = true;
	}

	private void CbxFacialHairStyle_OnValueChanged(XUiController _sender, HairName _oldValue, HairName _newValue)
	{
		// Stores the internal name, not the localized label. "none" is stored as an empty string,
		// and updateControlsFromProfile maps that empty string back to the last list entry.
		this.playerProfile.BeardName = _newValue.InternalName;
		if (this.playerProfile.BeardName.Equals("none"))
		{
			this.playerProfile.BeardName = "";
		}

		RegeneratePreview();
		this.HasChanges = true;
	}

	private void CbxEyebrowStyle_OnValueChanged(XUiController _sender, HairName _oldValue, HairName _newValue)
	{
		this.playerProfile.EyebrowName = _newValue.InternalName;
		if (this.playerProfile.EyebrowName.Equals("none"))
		{
			this.playerProfile.EyebrowName = "";
		}

		RegeneratePreview();
		this.HasChanges = true;
	}

	private void CbxHairStyle_OnValueChanged(XUiController _sender, HairName _oldValue, HairName _newValue)
	{
		this.playerProfile.HairName = _newValue.InternalName;
		if (this.playerProfile.HairName.Equals("none"))
		{
			this.playerProfile.HairName = "";
		}

		RegeneratePreview();
		this.HasChanges = true;
	}
	
	/// <summary>
	/// Moves the value of the chosen profile colour into colorProfile so the picker shows it before
	/// the user edits it. Archetype mode is ignored.
	/// </summary>
	private void CbxColorSlot_OnValueChanged(XUiController _sender, EColorSlot _oldValue, EColorSlot _newValue)
	{
		if (!this.IsPlayerProfile)
			return;

		switch (_newValue)
		{
			case EColorSlot.Skin:
				colorProfile.SelectedColor = this.playerProfile.SkinColor;
				break;
			case EColorSlot.Eyes:
				colorProfile.SelectedColor = this.playerProfile.EyeColor;
				break;
			case EColorSlot.Hair:
				colorProfile.SelectedColor = this.playerProfile.HairColor;
				break;
			case EColorSlot.Eyebrow:
				colorProfile.SelectedColor = this.playerProfile.EyebrowColor;
				break;
			default:
				// Only the four EColorSlot values are handled, and any other value throws.
				throw new ArgumentOutOfRangeException(nameof(_newValue), _newValue, null);
		}
	}

	/// <summary>
	/// Rebuilds a style combo box from an array of internal names. Each label is localized by
	/// prefix plus name, for example "dnaHair_" + "male_mohawk". Afterwards it tries to keep the
	/// previous selection by internal name.
	/// </summary>
	private void UpdateHairLists(XUiC_ComboBoxList<HairName> _list, string[] _elements, string _localizationPrefix)
	{
		// Store the old name if set to try to avoid changing it unnecessarily.
		string oldName = null;
		// On the first call the list is empty, so there is no old name to preserve.
		if (_list.Elements.Count > 0)
		{
			oldName = _list.Value.InternalName;
		}

		_list.Elements.Clear();
		foreach (var hair in _elements)
		{
			string formattedName = Localization.Get(_localizationPrefix + hair);
			_list.Elements.Add(new HairName(hair, formattedName));
		}

		// Attempt to reselect the old name.
		int selectedIndex = -1;
		if (!string.IsNullOrEmpty(oldName))
		{
			selectedIndex = _list.Elements.FindIndex(_elem => _elem.InternalName.Equals(oldName));
		}

		// The old name is kept when the new array contains it, otherwise the last entry is
		// selected. For example, "unisex_hair_afro" survives a male-to-female switch, while
		// "male_mohawk" falls back to "none".
		_list.SelectedIndex = selectedIndex >= 0 ? selectedIndex : _list.Elements.Count - 1;

		// The event is raised only when an earlier selection existed and could not be kept, so
		// listeners learn that the value moved to the fallback.
		if (oldName != null && selectedIndex < 0)
		{
			_list.TriggerValueChangedEvent(new HairName());
		}
	}

	/// <summary>
	/// Writes the picked colour into whichever profile colour cbxColorSlot currently names, then
	/// refreshes the preview.
	/// </summary>
	private void ColorProfile_OnSelectedColorChanged(Color _color)
	{
		if (!this.IsPlayerProfile)
			return;

		switch (this.cbxColorSlot.Value)
		{
			case EColorSlot.Skin:
				this.playerProfile.SkinColor = _color;
				break;
			case EColorSlot.Eyes:
				this.playerProfile.EyeColor = _color;
				break;
			case EColorSlot.Hair:
				this.playerProfile.HairColor = _color;
				break;
			case EColorSlot.Eyebrow:
				this.playerProfile.EyebrowColor = _color;
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
		
		RegeneratePreview();
		this.HasChanges = true;
	}

	/// <summary>
	/// Every edit path ends here. The preview window is optional, so a missing one is ignored.
	/// </summary>
	public void RegeneratePreview()
	{
		if (ArchetypePreviewWindow != null)
			ArchetypePreviewWindow.UpdateSelectedArchetype();
	}

	/// <summary>
	/// The target is picked by looking up an archetype under the current profile name. Only when
	/// none exists is the player profile loaded.
	/// </summary>
	public override void OnOpen()
	{
		base.OnOpen();
		windowGroup.openWindowOnEsc = XUiC_OptionsProfiles.ID;

		if (GameManager.Instance != null)
		{
			xui.playerUI.windowManager.Open("toolTip", false, false, true);
		}

		// Both targets are cleared first so IsPlayerProfile reflects only this opening. The helper
		// methods called below branch on it.
		this.playerProfile = null;
		this.archetype = null;
		this.archetype = Archetypes.Instance.GetArchetype(ProfileSDF.CurrentProfileName());

		if (this.archetype != null)
		{
			this.archetype = this.archetype.Clone();
			// In archetype mode the colour picker and name labels are synced to the current slot
			// selection. In profile mode the profile controls are synced instead.
			setSelectedColor();
			setSlotAndOverlayName();
		}
		else
		{
			string profileName = ProfileSDF.CurrentProfileName();
			this.playerProfile = PlayerProfile.LoadProfile(profileName).Clone();
			updateControlsFromProfile();
		}

		ArchetypePreviewWindow.ResetPreview();
		// Loading fires control handlers that set HasChanges, so the flag is reset afterwards and
		// a freshly opened window counts as unchanged.
		this.HasChanges = false;
		this.IsDirty = true;
	}

	/// <summary>
	/// Dropping both targets makes IsLoaded false, so Dna and IsMale return defaults until the next
	/// OnOpen.
	/// </summary>
	public override void OnClose()
	{
		base.OnClose();

		this.archetype = null;
		this.playerProfile = null;

		if (GameManager.Instance != null)
		{
			xui.playerUI.windowManager.Close("toolTip");
		}
	}

	/// <summary>
	/// Bindings are refreshed at most once per frame, and only after something set IsDirty.
	/// </summary>
	public override void Update(float _dt)
	{
		base.Update(_dt);

		if (IsDirty)
		{
			RefreshBindings();
			IsDirty = false;
		}
	}

	/// <summary>
	/// Binding values are bool.ToString() results, "True" or "False". Unknown binding names return
	/// false so the base lookup can handle them.
	/// </summary>
	public override bool GetBindingValue(ref string _value, string _bindingName)
	{
		switch (_bindingName)
		{
			case "isArchetype":
				_value = (playerProfile == null).ToString();
				return true;
			case "isPlayerProfile":
				_value = (playerProfile != null).ToString();
				return true;
			case "isMale":
				_value = this.IsMale.ToString();
				return true;
		}

		return false;
	}

	/// <summary>
	/// Archetype-mode colour edit. When clothing is shown, it looks for the first preview slot
	/// matching the selected slot, layer and an in-range overlay index. If there is none, it
	/// searches the base slots the same way.
	/// </summary>
	private void ColorPicker_OnSelectedColorChanged(Color _color)
	{
		bool found = false;
		if (ArchetypePreviewWindow.archetypePreview.ShowClothing)
		{
			for (int i = 0; i < archetype.PreviewSlots.Count; i++)
			{
				if (selectedSlot == (int)archetype.PreviewSlots[i].EquipmentSlot && selectedLayer == archetype.PreviewSlots[i].EquipmentLayer && selectedOverlayIndex < archetype.PreviewSlots[i].Colors.Count)
				{
					found = true;
					string colorString = archetype.PreviewSlots[i].Colors[selectedOverlayIndex];
					// The keywords "skin", "hair" and "eyes"/"eye" point at the archetype's shared
					// colours, so the shared colour changes rather than this slot's entry. Any
					// other entry is replaced by a literal colour.
					switch (colorString)
					{
						case "skin":
							archetype.SkinColor = _color;
							break;
						case "hair":
							archetype.HairColor = _color;
							break;
						case "eyes":
						case "eye":
							archetype.EyeColor = _color;
							break;
						default:
							// Converted to byte channels and stored with alpha forced to 255. For
							// example, pure red becomes "255,0,0,255", which parseColorString
							// later reads back through the comma branch.
							Color32 c32 = _color;
							archetype.PreviewSlots[i].Colors[selectedOverlayIndex] =
								$"{c32.r},{c32.g},{c32.b},255";
							break;
					}
					break;
				}
			}
		}

		// Base slots are searched only when no preview slot matched, so a preview slot takes
		// priority over a base slot in the same position.
		if (!found)
		{
			for (int i = 0; i < archetype.BaseSlots.Count; i++)
			{
				if (selectedSlot == (int)archetype.BaseSlots[i].EquipmentSlot && selectedLayer == archetype.BaseSlots[i].EquipmentLayer && selectedOverlayIndex < archetype.BaseSlots[i].Colors.Count)
				{
					string colorString = archetype.BaseSlots[i].Colors[selectedOverlayIndex];
					switch (colorString)
					{
						case "skin":
							archetype.SkinColor = _color;
							break;
						case "hair":
							archetype.HairColor = _color;
							break;
						case "eyes":
						case "eye":
							archetype.EyeColor = _color;
							break;
						default:
							Color32 c32 = _color;
							archetype.BaseSlots[i].Colors[selectedOverlayIndex] =
								$"{c32.r},{c32.g},{c32.b},255";
							break;
					}
					break;
				}
			}
		}

		RegeneratePreview();
		this.HasChanges = true;
	}

	/// <summary>
	/// Each of the three selector handlers stores its index, then re-reads the colour and the
	/// labels for the new slot, layer and overlay combination.
	/// </summary>
	private void OverlaySelector_OnSelectedIndexChanged(int index)
	{
		selectedOverlayIndex = index;
		setSelectedColor();
		setSlotAndOverlayName();
	}

	private void LayerSelector_OnSelectedLayerChanged(int index)
	{
		selectedLayer = index;
		setSelectedColor();
		setSlotAndOverlayName();
	}

	private void SlotSelector_OnSelectedSlotChanged(int index)
	{
		selectedSlot = index;
		setSelectedColor();
		setSlotAndOverlayName();
	}

	/// <summary>
	/// Uses the same preview-then-base search as ColorPicker_OnSelectedColorChanged, but only
	/// reads. When nothing matches, the picker keeps its previous colour.
	/// </summary>
	private void setSelectedColor()
	{
		if (this.IsPlayerProfile)
			return;
		
		if (ArchetypePreviewWindow.archetypePreview.ShowClothing)
		{
			for (int i = 0; i < archetype.PreviewSlots.Count; i++)
			{
				if (selectedSlot == (int)archetype.PreviewSlots[i].EquipmentSlot && selectedLayer == archetype.PreviewSlots[i].EquipmentLayer && selectedOverlayIndex < archetype.PreviewSlots[i].Colors.Count)
				{
					string colorString = archetype.PreviewSlots[i].Colors[selectedOverlayIndex];
					colorPicker.SelectedColor = getColorFromString(colorString, archetype.HairColor, archetype.EyeColor, archetype.SkinColor);

					return;
				}
			}
		}

		for (int i = 0; i < archetype.BaseSlots.Count; i++)
		{
			if (selectedSlot == (int)archetype.BaseSlots[i].EquipmentSlot && selectedLayer == archetype.BaseSlots[i].EquipmentLayer && selectedOverlayIndex < archetype.BaseSlots[i].Colors.Count)
			{
				string colorString = archetype.BaseSlots[i].Colors[selectedOverlayIndex];
				colorPicker.SelectedColor = getColorFromString(colorString, archetype.HairColor, archetype.EyeColor, archetype.SkinColor);

				return;
			}
		}
	}

	/// <summary>
	/// Shows "None" for both labels when no slot matches. The overlay label also stays "None" when
	/// the overlay index is past the slot's texture list.
	/// </summary>
	private void setSlotAndOverlayName()
	{
		if (this.IsPlayerProfile)
			return;

		string slotSetName = "None";
		string slotOverlayName = "None";

		bool found = false;
		if (ArchetypePreviewWindow.archetypePreview.ShowClothing)
		{
			for (int i = 0; i < archetype.PreviewSlots.Count; i++)
			{
				// This match ignores the overlay index and the loop does not stop, so a later
				// matching entry overwrites an earlier one.
				if (selectedSlot == (int)archetype.PreviewSlots[i].EquipmentSlot &&
				    selectedLayer == archetype.PreviewSlots[i].EquipmentLayer)
				{
					found = true;
					slotSetName = archetype.PreviewSlots[i].Name;
					if (selectedOverlayIndex < archetype.PreviewSlots[i].Textures.Count)
					{
						slotOverlayName = archetype.PreviewSlots[i].Textures[selectedOverlayIndex];
					}
				}
			}
		}

		if (!found)
		{
			for (int i = 0; i < archetype.BaseSlots.Count; i++)
			{
				if (selectedSlot == (int)archetype.BaseSlots[i].EquipmentSlot && selectedLayer == archetype.BaseSlots[i].EquipmentLayer)
				{
					slotSetName = archetype.BaseSlots[i].Name;
					if (selectedOverlayIndex < archetype.BaseSlots[i].Textures.Count)
					{
						slotOverlayName = archetype.BaseSlots[i].Textures[selectedOverlayIndex];
					}
				}
			}
		}

		slotName.Text = slotSetName;
		overlayName.Text = slotOverlayName;
	}

	/// <summary>
	/// Pushes profile values into the controls. The lists are rebuilt first so the index lookups
	/// below search the right arrays.
	/// </summary>
	private void updateControlsFromProfile()
	{
		this.UpdateHairLists(this.cbxFacialHairStyle, this.BeardSelectionsMale, "dnaBeard_");
		this.UpdateHairLists(this.cbxHairStyle, this.IsMale ? this.HairSelectionsMale : this.HairSelectionsFemale, "dnaHair_");
		this.UpdateHairLists(this.cbxEyebrowStyle, this.IsMale ? this.EyebrowSelectionsMale : this.EyebrowSelectionsFemale, "dnaEyebrow_");

		// Calling the colour-slot handler directly loads the profile colour for the current slot
		// into colorProfile.
		this.CbxColorSlot_OnValueChanged(this.cbxColorSlot, this.cbxColorSlot.Value, this.cbxColorSlot.Value);
		this.cbxMale.Value = this.playerProfile.IsMale;

		int foundIndex = -1;
		if (!string.IsNullOrEmpty(this.playerProfile.HairName))
		{
			foundIndex = this.cbxHairStyle.Elements.FindIndex(_elem => _elem.InternalName.Equals(this.playerProfile.HairName));
		}
		// An empty or unknown style name selects the last entry, "none".
		this.cbxHairStyle.SelectedIndex = foundIndex >= 0 ? foundIndex : this.cbxHairStyle.Elements.Count - 1;

		foundIndex = -1;
		if (!string.IsNullOrEmpty(this.playerProfile.BeardName))
		{
			foundIndex = this.cbxFacialHairStyle.Elements.FindIndex(_elem => _elem.InternalName.Equals(this.playerProfile.BeardName));
		}
		this.cbxFacialHairStyle.SelectedIndex = foundIndex >= 0 ? foundIndex : this.cbxFacialHairStyle.Elements.Count - 1;

		foundIndex = -1;
		if (!string.IsNullOrEmpty(this.playerProfile.EyebrowName))
		{
			foundIndex = this.cbxEyebrowStyle.Elements.FindIndex(_elem => _elem.InternalName.Equals(this.playerProfile.EyebrowName));
		}
		this.cbxEyebrowStyle.SelectedIndex = foundIndex >= 0 ? foundIndex : this.cbxEyebrowStyle.Elements.Count - 1;
	}

	/// <summary>
	/// Turns a slot's colour entry into a Color. "none", "white" and "clear" give white. "skin",
	/// "hair" and "eyes"/"eye" give the matching shared colour. Anything else is parsed.
	/// </summary>
	protected static Color getColorFromString(string color, Color hairColor, Color eyeColor, Color skinColor)
	{
		switch (color)
		{
			case "none":
			case "white":
			case "clear":
				return new Color(1, 1, 1);
			case "skin":
				return skinColor;
			case "hair":
				return hairColor;
			case "eyes":
			case "eye":
				return eyeColor;
			default:
				return parseColorString(color);
		}
	}

	/// <summary>
	/// Entries containing commas go to StringParsers.ParseColor32. Entries of six or more
	/// characters are read as hex after '#' and spaces are removed, so "#FF8000" gives 255,128,0
	/// with alpha 255. Null and shorter entries give white.
	/// </summary>
	protected static Color parseColorString(string color)
	{
		if (color == null)
		{
			return new Color(1, 1, 1);
		}

		if (color.Contains(","))
		{
			return StringParsers.ParseColor32(color);
		}
		else if (color.Length >= 6)
		{
			color = color.Replace("#", "").Replace(" ", "");
			byte red = byte.Parse(color.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
			byte green = byte.Parse(color.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
			byte blue = byte.Parse(color.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);

			return new Color32(red, green, blue, 255);
		}
		else
		{
			return new Color(1, 1, 1);
		}
	}

	/// <summary>
	/// Does nothing unless HasChanges is set. The player profile is saved under the current profile
	/// name. An edited archetype replaces the stored one, and all archetypes are then written to
	/// file.
	/// </summary>
	private void SaveButton_OnPress(XUiController _sender, int _mouseButton)
	{
		if (this.HasChanges)
		{
			if (this.playerProfile != null)
			{
				ProfileSDF profileSdf = new ProfileSDF();
				profileSdf.SaveProfile(
					ProfileSDF.CurrentProfileName(),
					this.playerProfile.HairColor,
					this.playerProfile.SkinColor,
					this.playerProfile.EyeColor,
					this.playerProfile.EyebrowColor,
					this.playerProfile.HairName,
					this.playerProfile.BeardName,
					this.playerProfile.EyebrowName,
					this.playerProfile.Dna,
					this.playerProfile.IsMale,
					"");
			}
			else if (this.archetype != null)
			{
				Archetypes.Instance.SetArchetype(this.archetype);
				Archetypes.Instance.SaveArchetypesToFile();
			}
		}

		this.HasChanges = false;
	}

	/// <summary>
	/// Assumes player-profile mode, since every write goes to playerProfile. Random.Range with int
	/// bounds excludes the upper bound, so each index is valid. Most body values are a base plus a
	/// random span, for example height 0.3 + [0..1]·0.2, which gives 0.3 to 0.5.
	/// </summary>
	private void BtnRandomize_OnOnPressed(XUiController _sender, int _mouseButton)
	{
		this.playerProfile.SkinColor = SkinColors[UnityEngine.Random.Range(0, SkinColors.Length)];
		this.playerProfile.HairColor = HairColors[UnityEngine.Random.Range(0, HairColors.Length)];
		this.playerProfile.EyeColor = EyeColors[UnityEngine.Random.Range(0, EyeColors.Length)];
		this.playerProfile.EyebrowColor = HairColors[UnityEngine.Random.Range(0, EyebrowColors.Length)];

		this.playerProfile.Dna.height = 0.3f + UnityEngine.Random.value * 0.2f;
		this.playerProfile.Dna.headSize = 0.485f + UnityEngine.Random.value * 0.03f;
		this.playerProfile.Dna.headWidth = 0.4f + UnityEngine.Random.value * 0.2f;
		this.playerProfile.Dna.neckThickness = 0.495f + UnityEngine.Random.value * 0.015f;

		string hairName;
		string eyebrowName;

		if (this.IsMale)
		{
			hairName = HairSelectionsMale[UnityEngine.Random.Range(0, HairSelectionsMale.Length)];
			eyebrowName = EyebrowSelectionsMale[UnityEngine.Random.Range(0, EyebrowSelectionsMale.Length)];
			// Male only. The female branch leaves BeardName untouched.
			this.playerProfile.BeardName = BeardSelectionsMale[UnityEngine.Random.Range(0, BeardSelectionsMale.Length)];

			this.playerProfile.Dna.handsSize = 0.485f + UnityEngine.Random.value * 0.03f;
			this.playerProfile.Dna.feetSize = 0.485f + UnityEngine.Random.value * 0.03f;
			this.playerProfile.Dna.legSeparation = 0.4f + UnityEngine.Random.value * 0.2f;
			this.playerProfile.Dna.waist = 0.5f;
		}
		else
		{
			hairName = HairSelectionsFemale[UnityEngine.Random.Range(0, HairSelectionsFemale.Length)];
			eyebrowName = EyebrowSelectionsFemale[UnityEngine.Random.Range(0, EyebrowSelectionsFemale.Length)];
			
			this.playerProfile.Dna.handsSize = 0.485f + UnityEngine.Random.value * 0.03f;
			this.playerProfile.Dna.feetSize = 0.485f + UnityEngine.Random.value * 0.03f;
			this.playerProfile.Dna.legSeparation = 0.485f + UnityEngine.Random.value * 0.03f;
			this.playerProfile.Dna.waist = 0.3f + UnityEngine.Random.value * 0.5f;
		}
		
		this.playerProfile.HairName = hairName;
		this.playerProfile.EyebrowName = eyebrowName;

		this.playerProfile.Dna.armLength = 0.485f + UnityEngine.Random.value * 0.03f;
		this.playerProfile.Dna.forearmLength = 0.485f + UnityEngine.Random.value * 0.03f;
		this.playerProfile.Dna.armWidth = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.forearmWidth = 0.3f + UnityEngine.Random.value * 0.5f;

		this.playerProfile.Dna.upperMuscle = UnityEngine.Random.value;
		// Upper weight follows upper muscle within ±0.2 and is clamped to 0..1. For example,
		// muscle 0.95 with a roll of 0.9 gives 0.36 − 0.2 + 0.95 = 1.11, which is clamped to 1.
		this.playerProfile.Dna.upperWeight = UnityEngine.Random.value * 0.4f - 0.2f + this.playerProfile.Dna.upperMuscle;
		if (this.playerProfile.Dna.upperWeight > 1)
			this.playerProfile.Dna.upperWeight = 1;
		if (this.playerProfile.Dna.upperWeight < 0)
			this.playerProfile.Dna.upperWeight = 0;

		// Lower muscle is derived from upperMuscle with the same ±0.2 spread and the same
		// clamping.
		this.playerProfile.Dna.lowerMuscle = UnityEngine.Random.value * 0.4f - 0.2f + this.playerProfile.Dna.upperMuscle;
		if (this.playerProfile.Dna.lowerMuscle > 1)
			this.playerProfile.Dna.lowerMuscle = 1;
		if (this.playerProfile.Dna.lowerMuscle < 0)
			this.playerProfile.Dna.lowerMuscle = 0;

		// Lower weight stays within ±0.1 of upper weight, and belly copies upper weight, so the
		// torso proportions stay linked.
		this.playerProfile.Dna.lowerWeight = UnityEngine.Random.value * 0.2f - 0.1f + this.playerProfile.Dna.upperWeight;
		if (this.playerProfile.Dna.lowerWeight > 1)
			this.playerProfile.Dna.lowerWeight = 1;
		if (this.playerProfile.Dna.lowerWeight < 0)
			this.playerProfile.Dna.lowerWeight = 0;

		this.playerProfile.Dna.belly = this.playerProfile.Dna.upperWeight;
		this.playerProfile.Dna.legsSize = 0.4f + UnityEngine.Random.value * 0.2f;
		this.playerProfile.Dna.gluteusSize = 0.4f + UnityEngine.Random.value * 0.2f;

		this.playerProfile.Dna.earsSize = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.earsPosition = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.earsRotation = 0.3f + UnityEngine.Random.value * 0.5f;

		// Nose
		this.playerProfile.Dna.noseSize = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.noseCurve = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.noseWidth = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.noseInclination = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.nosePosition = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.nosePronounced = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.noseFlatten = 0.3f + UnityEngine.Random.value * 0.5f;

		// Chin
		this.playerProfile.Dna.chinSize = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.chinPronounced = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.chinPosition = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.mandibleSize = 0.45f + UnityEngine.Random.value * 0.07f;

		// Jaws
		this.playerProfile.Dna.jawsSize = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.jawsPosition = 0.3f + UnityEngine.Random.value * 0.5f;

		// Cheek
		this.playerProfile.Dna.cheekSize = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.cheekPosition = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.lowCheekPronounced = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.lowCheekPosition = 0.3f + UnityEngine.Random.value * 0.5f;

		// Forehead
		this.playerProfile.Dna.foreheadSize = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.foreheadPosition = 0.15f + UnityEngine.Random.value * 0.5f;

		// Mouth
		this.playerProfile.Dna.lipsSize = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.mouthSize = 0.3f + UnityEngine.Random.value * 0.5f;

		this.playerProfile.Dna.eyeRotation = 0.3f + UnityEngine.Random.value * 0.5f;
		this.playerProfile.Dna.eyeSize = 0.3f + UnityEngine.Random.value * 0.5f;

		this.playerProfile.Dna.breastSize = 0.3f + UnityEngine.Random.value * 0.5f;

		// Re-syncing the controls makes the combo boxes show the rolled styles. The DNA list is
		// marked dirty so its sliders re-read the new values.
		updateControlsFromProfile();
		this.ArchetypeDnaList.IsDirty = true;

		RegeneratePreview();
		this.HasChanges = true;
	}

	/// <summary>
	/// Leaves without saving: the editor window group closes and the profiles window opens. The
	/// working copy is dropped in OnClose.
	/// </summary>
	private void CancelButton_OnPress(XUiController _sender, int _mouseButton)
	{
		xui.playerUI.windowManager.Close("archetypes");
		xui.playerUI.windowManager.Open(XUiC_OptionsProfiles.ID, true, false, true);
	}

	/// <summary>
	/// Discards unsaved archetype edits. Static data is reset, the archetype is fetched again by
	/// name and cloned, and every child is marked dirty. This requires archetype to be set, so it
	/// applies only in archetype mode.
	/// </summary>
	public void ReloadData()
	{
		WorldStaticData.Reset("archetypes");
		archetype = Archetypes.Instance.GetArchetype(archetype.Name).Clone();
		windowGroup.Controller.SetAllChildrenDirty();
		ArchetypePreviewWindow.ResetPreview();
	}

	/// <summary>
	/// InternalName is the key stored in profiles and used for matching. ToString returns the
	/// localized label built in UpdateHairLists.
	/// </summary>
	public struct HairName
	{
		public string InternalName;
		private readonly string FormattedName;

		public HairName(string _internalName, string _formattedName)
		{
			this.InternalName = _internalName;
			this.FormattedName = _formattedName;
		}

		public override string ToString()
		{
			return FormattedName;
		}
	}

	/// <summary>
	/// Selects which of the four player-profile colours colorProfile edits. It has no effect in
	/// archetype mode.
	/// </summary>
	public enum EColorSlot
	{
		Skin,
		Eyes,
		Hair,
		Eyebrow
	}
}
