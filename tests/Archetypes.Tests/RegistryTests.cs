/*
 * Checks the Archetypes registry and the Archetype and UMAExpressionData types. The registry lists
 * templates in insertion order, refuses a duplicate name on add, and replaces in place or appends
 * on set. When the third constructor argument is false, adding or setting also saves a profile of
 * that name, and removal clears that profile's archetype. Clone is checked to copy slots, masks,
 * colour and texture lists, DNA and expression data. Expression data keeps the first value added
 * for a name.
 */
using UnityEngine;
using Xunit;

public class RegistryTests : GameTest
{
    [Fact]
    public void RegistryAddsRefusesReplacesRemovesAndCleansUp()
    {
        Archetypes registry = Archetypes.Instance;
        Assert.Equal(new[] { "BaseMale", "BaseFemale", "Ranger", "BearBase", "WolfBase", "ZombieFarmer" }, registry.GetArchetypeNames());

        Assert.True(registry.AddArchtype(new Archetype("Scout", false, false)));
        // The duplicate "Scout" is refused, and the registered one keeps IsMale false.
        Assert.False(registry.AddArchtype(new Archetype("Scout", true, true)));
        Assert.False(registry.GetArchetype("Scout").IsMale);
        PlayerProfile saved = PlayerProfile.LoadProfile("Scout");
        Assert.Equal("Scout", saved.Archetype);
        Assert.False(saved.IsMale);
        // With the third argument true, no profile is saved, so loading "Custom" gives an empty
        // archetype.
        Assert.True(registry.AddArchtype(new Archetype("Custom", true, true)));
        Assert.Equal("", PlayerProfile.LoadProfile("Custom").Archetype);

        Archetype replacement = new Archetype("Ranger", false, true);
        // Replacing Ranger keeps it at index 2, and an unknown name such as Medic is appended
        // last.
        registry.SetArchetype(replacement);
        Assert.Same(replacement, registry.GetArchetype("Ranger"));
        Assert.Equal(2, registry.GetArchetypeNames().IndexOf("Ranger"));
        registry.SetArchetype(new Archetype("Medic", true, false));
        Assert.Equal("Medic", registry.GetArchetypeNames()[^1]);
        Assert.Equal("Medic", PlayerProfile.LoadProfile("Medic").Archetype);

        // Removal blanks the saved profile's archetype. Removing an unknown name does nothing, and
        // lookups are case-sensitive.
        registry.RemoveArchtype("Scout");
        Assert.Null(registry.GetArchetype("Scout"));
        Assert.Equal("", PlayerProfile.LoadProfile("Scout").Archetype);
        registry.RemoveArchtype("Nobody");
        Assert.Null(registry.GetArchetype("ranger"));

        // Cleanup empties the shared registry instance.
        Archetypes.Cleanup();
        Assert.Empty(registry.GetArchetypeNames());
    }

    [Fact]
    public void CloneIsDeep()
    {
        Archetype source = Get("Ranger");
        Archetype clone = source.Clone();
        Assert.Equal(source.PreviewSlots[0].Index, clone.PreviewSlots[0].Index);
        Assert.Equal(source.BaseSlots[2].Colors, clone.BaseSlots[2].Colors);
        Assert.Equal(source.Dna.Values, clone.Dna.Values);
        Assert.Equal(source.AltHairColor, clone.AltHairColor);

        // Every edit to the clone below leaves the source's value, checked afterwards, unchanged.
        clone.BaseSlots[0].Name = "changed";
        clone.BaseSlots.RemoveAt(1);
        clone.PreviewSlots[0].Masks[0].EquipmentLayer = 3;
        clone.PreviewSlots[0].Colors[0] = "1,2,3";
        clone.PreviewSlots[0].Textures[0] = "changed";
        clone.Dna.height = 0.1f;
        clone.ExpressionData.ExpressionValues["leftMouthSmile_Frown"] = 1f;
        clone.ExpressionData.BlinkMinDelay = 1;

        Assert.Equal("head", source.BaseSlots[0].Name);
        Assert.Equal("eyes", source.BaseSlots[1].Name);
        Assert.Equal(0, source.PreviewSlots[0].Masks[0].EquipmentLayer);
        Assert.Equal("#6B4423", source.PreviewSlots[0].Colors[0]);
        Assert.Equal("duster", source.PreviewSlots[0].Textures[0]);
        Assert.Equal(0.6f, source.Dna.height);
        Assert.Equal(0.3f, source.ExpressionData.ExpressionValues["leftMouthSmile_Frown"]);
        Assert.Equal(3, source.ExpressionData.BlinkMinDelay);
    }

    [Fact]
    public void ExpressionKeepsTheFirstValueOfAName()
    {
        // The second value for the same pose is ignored.
        UMAExpressionData data = new UMAExpressionData(true, false, 0.2f, 1, 2);
        data.AddExpression("jawOpen_Close", 0.4f);
        data.AddExpression("jawOpen_Close", 0.9f);
        Assert.Equal(0.4f, data.ExpressionValues["jawOpen_Close"]);
    }
}
