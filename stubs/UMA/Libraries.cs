// Stand-in for the UMA avatar library's slot, overlay and race libraries, not the library itself:
// they hold the names listed in the placeholder library, Data/Resources/UMA/*.txt.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UMA
{
    static class PlaceholderLibrary
    {
        /// <summary>Each line of the file: a name, then the tags of that entry.</summary>
        public static Dictionary<string, string[]> Read(string _resource)
        {
            TextAsset text = Resources.Load<TextAsset>("UMA/" + _resource);
            return text.text.Split('\n').Select(_l => _l.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))
                .Where(_w => _w.Length > 0).ToDictionary(_w => _w[0], _w => _w.Skip(1).ToArray());
        }
    }

    public class SlotLibrary
    {
        static SlotLibrary instance;
        readonly Dictionary<string, string[]> slots = PlaceholderLibrary.Read("Slots");

        public static SlotLibrary Instance => instance ?? (instance = new SlotLibrary());

        public bool ContainsSlot(string _name)
        {
            return _name != null && slots.ContainsKey(_name);
        }

        /// <summary>A new slot of that name, with its tags; null for an unknown name.</summary>
        public SlotData InstantiateSlot(string _name)
        {
            return ContainsSlot(_name) ? new SlotData(new SlotDataAsset { slotName = _name, tags = slots[_name] }) : null;
        }

        public SlotData InstantiateSlot(string _name, List<OverlayData> _overlays)
        {
            SlotData slot = InstantiateSlot(_name);
            foreach (OverlayData overlay in _overlays)
            {
                slot?.AddOverlay(overlay);
            }
            return slot;
        }
    }

    public class OverlayLibrary
    {
        static OverlayLibrary instance;
        readonly Dictionary<string, string[]> overlays = PlaceholderLibrary.Read("Overlays");

        public static OverlayLibrary Instance => instance ?? (instance = new OverlayLibrary());

        public bool ContainsOverlay(string _name)
        {
            return _name != null && overlays.ContainsKey(_name);
        }

        /// <summary>A new overlay of that name; null for an unknown name.</summary>
        public OverlayData InstantiateOverlay(string _name)
        {
            return ContainsOverlay(_name) ? new OverlayData(_name) : null;
        }

        public OverlayData InstantiateOverlay(string _name, Color _color)
        {
            OverlayData overlay = InstantiateOverlay(_name);
            overlay?.SetColor(0, _color);
            return overlay;
        }
    }

    public class RaceLibrary
    {
        static RaceLibrary instance;
        readonly Dictionary<string, string[]> races = PlaceholderLibrary.Read("Races");

        public static RaceLibrary Instance => instance ?? (instance = new RaceLibrary());

        public RaceData GetRace(string _name)
        {
            return _name != null && races.ContainsKey(_name) ? new RaceData { raceName = _name } : null;
        }
    }
}
