// Stand-in for the UMA avatar library's data side (UMAData, its recipe, slots, overlays and
// races), not the library itself: a recipe holds names and colours and nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UMA
{
    /// <summary>
    /// The three flags are ignored here, so every call queues a full rebuild; in UMA they mark
    /// which of DNA, textures and mesh need rebuilding.
    /// </summary>
    public class UMAData : MonoBehaviour
    {
        public UMARecipe umaRecipe = new UMARecipe();
        public UMAGeneratorBuiltin umaGenerator;
        public GameObject umaRoot;
        public SkinnedMeshRenderer myRenderer;
        public Animator animator;
        public bool dirty;
        public string ArchetypeName = "";
        public bool ArchetypeIsPlayer;
        public int AtlasSize;

        public event Action<UMAData> OnCharacterCreated;
        public event Action<UMAData> OnCharacterUpdated;

        /// <summary>Queues this avatar with its generator, which builds it on its next update.</summary>
        public void Dirty()
        {
            dirty = true;
            umaGenerator?.addDirtyUMA(this);
        }

        public void Dirty(bool _dnaDirty, bool _textureDirty, bool _meshDirty)
        {
            Dirty();
        }

        public void SetSlots(SlotData[] _slots)
        {
            umaRecipe.slotDataList = _slots;
        }

        public void SetSlot(int _index, SlotData _slot)
        {
            umaRecipe.SetSlot(_index, _slot);
        }

        public SlotData GetSlot(int _index)
        {
            return umaRecipe.GetSlot(_index);
        }

        internal void RaiseBuilt(bool _created)
        {
            (_created ? OnCharacterCreated : OnCharacterUpdated)?.Invoke(this);
        }

        public class UMARecipe
        {
            public SlotData[] slotDataList = new SlotData[0];
            public RaceData raceData;
            public readonly List<UMADnaHumanoid> dna = new List<UMADnaHumanoid>();

            public void AddDna(UMADnaHumanoid _dna)
            {
                dna.Add(_dna);
            }

            public void ClearDna()
            {
                dna.Clear();
            }

            public void SetRace(RaceData _race)
            {
                raceData = _race;
            }

            public SlotData GetSlot(int _index)
            {
                return slotDataList[_index];
            }

            public void SetSlot(int _index, SlotData _slot)
            {
                slotDataList[_index] = _slot;
            }

            /// <summary>Overlays of the same name and colour on several slots share one instance.</summary>
            public void MergeMatchingOverlays()
            {
                List<OverlayData> seen = new List<OverlayData>();
                foreach (SlotData slot in slotDataList)
                {
                    List<OverlayData> overlays = slot?.GetOverlayList() ?? new List<OverlayData>();
                    for (int i = 0; i < overlays.Count; i++)
                    {
                        OverlayData match = seen.Find(_o => _o.overlayName == overlays[i].overlayName && _o.GetColor(0).Equals(overlays[i].GetColor(0)));
                        if (match != null)
                        {
                            overlays[i] = match;
                        }
                        else
                        {
                            seen.Add(overlays[i]);
                        }
                    }
                }
            }
        }
    }

    public class SlotDataAsset
    {
        public string slotName;
        public string[] tags;
    }

    public class SlotData
    {
        readonly List<OverlayData> overlays = new List<OverlayData>();

        public SlotData(SlotDataAsset _asset)
        {
            asset = _asset;
        }

        public SlotDataAsset asset { get; }

        public int OverlayCount => overlays.Count;

        public void AddOverlay(OverlayData _overlay)
        {
            overlays.Add(_overlay);
        }

        public List<OverlayData> GetOverlayList()
        {
            return overlays;
        }
    }

    public class OverlayData
    {
        readonly Color32[] colors = { new Color32(255, 255, 255, 255) };

        public OverlayData(string _overlayName)
        {
            overlayName = _overlayName;
        }

        public string overlayName { get; }

        public void SetColor(int _channel, Color32 _color)
        {
            colors[_channel] = _color;
        }

        public Color32 GetColor(int _channel)
        {
            return colors[_channel];
        }
    }

    public class RaceData
    {
        public string raceName;
    }
}
