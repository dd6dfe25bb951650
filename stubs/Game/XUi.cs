// Stand-in for the game's XUi interface toolkit and window manager. It is not the game: window
// groups are built from Data/Config/XUi/windows.xml (a controller per element, of the class its
// "controller" attribute names), bindings are read through GetBindingValue, and the controls take
// the user's actions (press, select an entry, set a colour) and raise their events. Nothing is
// drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UnityEngine;

public class LocalPlayerUI : MonoBehaviour
{
    static LocalPlayerUI instance;

    public GUIWindowManager windowManager;
    public XUi xui;

    /// <summary>The local player's interface; made when first asked for.</summary>
    public static LocalPlayerUI primaryUI
    {
        get
        {
            if (instance == null)
            {
                GameObject go = new GameObject("LocalPlayerUI");
                instance = go.AddComponent<LocalPlayerUI>();
                instance.windowManager = go.AddComponent<GUIWindowManager>();
                instance.xui = new XUi { playerUI = instance };
            }
            return instance;
        }
    }
}

public class XUi
{
    public LocalPlayerUI playerUI;
}

public class XUiWindowGroup
{
    public string openWindowOnEsc;
    public XUiController Controller;
}

public class GUIWindowManager : MonoBehaviour
{
    readonly HashSet<string> open = new HashSet<string>();
    readonly Dictionary<string, XUiWindowGroup> groups = new Dictionary<string, XUiWindowGroup>();

    public bool IsWindowOpen(string _name)
    {
        return open.Contains(_name);
    }

    public void Open(string _name, bool _bModal, bool _bIsNotEscClosable = false, bool _bCloseAllOpenWindows = true)
    {
        // The modal, Esc and close-all flags are ignored here, so opening one window never closes
        // another; the game's window manager acts on them.
        if (open.Add(_name))
        {
            GetWindowGroup(_name)?.Controller.OnOpen();
        }
    }

    public void Close(string _name)
    {
        if (open.Remove(_name))
        {
            GetWindowGroup(_name)?.Controller.OnClose();
        }
    }

    /// <summary>The window group of that name from the layout, built and initialised once; null
    /// for a window the layout does not hold.</summary>
    public XUiWindowGroup GetWindowGroup(string _name)
    {
        if (!groups.TryGetValue(_name, out XUiWindowGroup group))
        {
            XElement element = XDocument.Load(Path.Combine(Application.dataPath, "Config", "XUi", "windows.xml")).Root
                .Elements("window_group").FirstOrDefault(_e => (string)_e.Attribute("name") == _name);
            if (element != null)
            {
                group = new XUiWindowGroup();
                group.Controller = build(element, null, group, null);
                group.Controller.Init();
            }
            groups[_name] = group;
        }
        return group;
    }

    XUiController build(XElement _element, XUiController _parent, XUiWindowGroup _group, XUiController _bindingOwner)
    {
        string className = (string)_element.Attribute("controller");
        Type type = className == null ? typeof(XUiController) : typeof(XUiController).Assembly.GetType(className, true);
        string of = (string)_element.Attribute("of");
        if (of != null)
        {
            type = type.MakeGenericType(typeof(XUiController).Assembly.GetType(of, true));
        }
        XUiController controller = (XUiController)Activator.CreateInstance(type);
        controller.xui = GetComponent<LocalPlayerUI>().xui;
        controller.windowGroup = _group;
        controller.Parent = _parent;
        controller.Attributes = _element.Attributes().ToDictionary(_a => _a.Name.LocalName, _a => _a.Value);
        controller.ViewComponent = _element.Name.LocalName == "label" ? new XUiV_Label() : new XUiView();
        controller.ViewComponent.ID = (string)_element.Attribute("id");
        _parent?.Children.Add(controller);
        XUiController owner = className != null ? controller : _bindingOwner;
        foreach (XAttribute attribute in _element.Attributes())
        {
            Match match = Regex.Match(attribute.Value, @"^\{(\w+)\}$");
            if (match.Success)
            {
                owner.bindings.Add((controller, attribute.Name.LocalName, match.Groups[1].Value));
            }
        }
        foreach (XElement child in _element.Elements())
        {
            build(child, controller, _group, owner);
        }
        return controller;
    }

    void Update()
    {
        foreach (string name in open.ToArray())
        {
            GetWindowGroup(name)?.Controller.Update(Time.deltaTime);
        }
    }
}

public class XUiView
{
    public string ID;
}

public class XUiV_Label : XUiView
{
    public string Text = "";
}

public class XUiController
{
    internal readonly List<(XUiController target, string attribute, string name)> bindings = new List<(XUiController, string, string)>();

    public XUi xui;
    public XUiWindowGroup windowGroup;
    public XUiController Parent;
    public readonly List<XUiController> Children = new List<XUiController>();
    public Dictionary<string, string> Attributes;
    public XUiView ViewComponent;
    public bool IsDirty;

    /// <summary>The last value of each binding of this controller, by binding name.</summary>
    public readonly Dictionary<string, string> BindingValues = new Dictionary<string, string>();

    public virtual void Init()
    {
        Children.ForEach(_c => _c.Init());
    }

    public virtual void OnOpen()
    {
        Children.ForEach(_c => _c.OnOpen());
        IsDirty = true;
    }

    public virtual void OnClose()
    {
        Children.ForEach(_c => _c.OnClose());
    }

    public virtual void Update(float _dt)
    {
        Children.ForEach(_c => _c.Update(_dt));
    }

    public virtual bool GetBindingValue(ref string _value, string _bindingName)
    {
        return false;
    }

    /// <summary>Reads each binding again; a label bound by its text shows the value.</summary>
    public void RefreshBindings()
    {
        foreach ((XUiController target, string attribute, string name) in bindings)
        {
            string value = "";
            if (GetBindingValue(ref value, name))
            {
                BindingValues[name] = value;
                if (attribute == "text" && target.ViewComponent is XUiV_Label label)
                {
                    label.Text = value;
                }
            }
        }
    }

    public void SetAllChildrenDirty()
    {
        IsDirty = true;
        Children.ForEach(_c => _c.SetAllChildrenDirty());
    }

    public T GetChildByType<T>() where T : XUiController
    {
        foreach (XUiController child in Children)
        {
            T found = child as T ?? child.GetChildByType<T>();
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public XUiController GetChildById(string _id)
    {
        foreach (XUiController child in Children)
        {
            XUiController found = child.ViewComponent.ID == _id ? child : child.GetChildById(_id);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    // The user's actions as the host delivers them: a control takes those it knows, any other
    // element hands them to its children. False when nothing took it.
    public virtual bool Press()
    {
        return Children.Any(_c => _c.Press());
    }

    public virtual bool Select(int _index)
    {
        return Children.Any(_c => _c.Select(_index));
    }

    public virtual bool PickColor(Color _color)
    {
        return Children.Any(_c => _c.PickColor(_color));
    }
}

public delegate void XUiEvent_OnPressEventHandler(XUiController _sender, int _mouseButton);

public delegate void XUiEvent_ValueChanged<TValue>(XUiController _sender, TValue _oldValue, TValue _newValue);

public class XUiC_SimpleButton : XUiController
{
    public event XUiEvent_OnPressEventHandler OnPressed;

    public override bool Press()
    {
        OnPressed?.Invoke(this, -1);
        return true;
    }
}

/// <summary>Steps through the entries 0 to count - 1, count given in the layout.</summary>
public class XUiC_Selector : XUiController
{
    public int SelectedIndex;

    public event Action<int> OnSelectedIndexChanged;

    public override bool Select(int _index)
    {
        if (_index < 0 || _index >= int.Parse(Attributes["count"]))
        {
            return false;
        }
        SelectedIndex = _index;
        OnSelectedIndexChanged?.Invoke(_index);
        return true;
    }
}

public class XUiC_ColorPicker : XUiController
{
    public Color SelectedColor;

    public event Action<Color> OnSelectedColorChanged;

    public override bool PickColor(Color _color)
    {
        SelectedColor = _color;
        OnSelectedColorChanged?.Invoke(_color);
        return true;
    }
}

/// <summary>Setting Value or SelectedIndex from code raises nothing; the user's selection and
/// TriggerValueChangedEvent raise OnValueChanged with the current value as the new one.</summary>
public abstract class XUiC_ComboBox<TValue> : XUiController
{
    public event XUiEvent_ValueChanged<TValue> OnValueChanged;

    public abstract TValue Value { get; set; }

    protected abstract IList<TValue> Choices { get; }

    public void TriggerValueChangedEvent(TValue _oldValue)
    {
        OnValueChanged?.Invoke(this, _oldValue, Value);
    }

    public override bool Select(int _index)
    {
        if (_index < 0 || _index >= Choices.Count)
        {
            return false;
        }
        TValue oldValue = Value;
        Value = Choices[_index];
        TriggerValueChangedEvent(oldValue);
        return true;
    }
}

public class XUiC_ComboBoxList<TValue> : XUiC_ComboBox<TValue>
{
    public readonly List<TValue> Elements = new List<TValue>();
    public int SelectedIndex;

    public override TValue Value
    {
        get => SelectedIndex >= 0 && SelectedIndex < Elements.Count ? Elements[SelectedIndex] : default(TValue);
        set => SelectedIndex = Elements.IndexOf(value);
    }

    protected override IList<TValue> Choices => Elements;
}

public class XUiC_ComboBoxEnum<TEnum> : XUiC_ComboBox<TEnum> where TEnum : struct, Enum
{
    public override TEnum Value { get; set; }

    protected override IList<TEnum> Choices => Enum.GetValues<TEnum>();
}

public class XUiC_ComboBoxBool : XUiC_ComboBox<bool>
{
    public override bool Value { get; set; }

    protected override IList<bool> Choices => new[] { false, true };
}

public class XUiC_OptionsProfiles : XUiController
{
    public const string ID = "optionsProfiles";
}

public class XUiC_OptionsVideo : XUiController
{
    public static event Action OnSettingsChanged;

    /// <summary>The video options applied: everything that follows the settings is told.</summary>
    public static void ApplyChanges()
    {
        OnSettingsChanged?.Invoke();
    }
}

public class XUiC_CharacterFrameWindow : XUiController
{
    public int characterUpdates;

    public void umaData_OnCharacterUpdated(UMA.UMAData _umaData)
    {
        characterUpdates++;
        IsDirty = true;
    }
}
