using UMA;
using UnityEngine;
using UnityEngine.Scripting;

/// <summary>
/// The customisation window's preview: an avatar built from the archetype being edited, or from
/// the profile being edited on the archetype it names.
/// </summary>
[Preserve]
public class XUiC_ArchetypePreviewWindow : XUiController
{
	public ArchetypePreview archetypePreview;

	public override void Init()
	{
		base.Init();
		archetypePreview = createPreview(true);
	}

	/// <summary>
	/// Replaces the preview avatar with a new one and builds it; whether clothing shows is kept.
	/// </summary>
	public void ResetPreview()
	{
		bool showClothing = archetypePreview.ShowClothing;
		Object.DestroyImmediate(archetypePreview.gameObject);
		archetypePreview = createPreview(showClothing);
		UpdateSelectedArchetype();
	}

	static ArchetypePreview createPreview(bool _showClothing)
	{
		GameObject previewObject = new GameObject("ArchetypePreview");
		ArchetypePreview preview = previewObject.AddComponent<ArchetypePreview>();
		preview.ShowClothing = _showClothing;
		preview.avatar = previewObject.AddComponent<UMADynamicAvatar>();
		preview.avatar.Initialize();
		preview.avatar.umaGenerator = UMAGenerator.Instance;
		preview.avatar.umaData.umaGenerator = UMAGenerator.Instance;
		preview.avatar.animationController = UMAGenerator.Instance.characterPreviewController;
		return preview;
	}

	/// <summary>
	/// Rebuilds the preview; a profile without an archetype of its own shows BaseMale or
	/// BaseFemale by its sex.
	/// </summary>
	public void UpdateSelectedArchetype()
	{
		XUiC_ArchetypesWindowGroup group = (XUiC_ArchetypesWindowGroup)windowGroup.Controller;
		PlayerProfile profile = group.playerProfile;
		Archetype archetype = group.archetype;
		if (profile != null)
		{
			archetype = Archetypes.Instance.GetArchetype(profile.Archetype) ?? Archetypes.Instance.GetArchetype(profile.IsMale ? "BaseMale" : "BaseFemale");
		}
		if (archetype == null)
		{
			return;
		}

		bool isMale = profile != null ? profile.IsMale : archetype.IsMale;
		UMAData umaData = archetypePreview.avatar.umaData;
		umaData.umaRecipe.SetRace(RaceLibrary.Instance.GetRace(isMale ? "HumanMale" : "HumanFemale"));
		Archetypes.BuildUMA(archetype, umaData, SlotLibrary.Instance, OverlayLibrary.Instance, null, "", archetypePreview.ShowClothing, false, default(Color), default(Color), default(Color), profile);
	}

	public class ArchetypePreview : MonoBehaviour
	{
		public bool ShowClothing = true;
		public UMADynamicAvatar avatar;
	}
}
