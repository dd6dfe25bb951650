// Stand-in for the UMA avatar library's humanoid DNA, not the library itself: the named values
// the game sets, in one fixed order.
using System.Linq;
using System.Reflection;

namespace UMA
{
    /// <summary>
    /// Unlike the UMA library, where this class derives from the library's UMADna base class, this
    /// stub derives from nothing, so it cannot be passed where that base type is expected.
    /// </summary>
    public class UMADnaHumanoid
    {
        static readonly FieldInfo[] fields = typeof(UMADnaHumanoid).GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(_f => _f.MetadataToken).ToArray();

        public float height = 0.5f;
        public float headSize = 0.5f;
        public float headWidth = 0.5f;
        public float neckThickness = 0.5f;
        public float armLength = 0.5f;
        public float forearmLength = 0.5f;
        public float armWidth = 0.5f;
        public float forearmWidth = 0.5f;
        public float handsSize = 0.5f;
        public float feetSize = 0.5f;
        public float legSeparation = 0.5f;
        public float upperMuscle = 0.5f;
        public float lowerMuscle = 0.5f;
        public float upperWeight = 0.5f;
        public float lowerWeight = 0.5f;
        public float legsSize = 0.5f;
        public float belly = 0.5f;
        public float waist = 0.5f;
        public float gluteusSize = 0.5f;
        public float earsSize = 0.5f;
        public float earsPosition = 0.5f;
        public float earsRotation = 0.5f;
        public float noseSize = 0.5f;
        public float noseCurve = 0.5f;
        public float noseWidth = 0.5f;
        public float noseInclination = 0.5f;
        public float nosePosition = 0.5f;
        public float nosePronounced = 0.5f;
        public float noseFlatten = 0.5f;
        public float chinSize = 0.5f;
        public float chinPronounced = 0.5f;
        public float chinPosition = 0.5f;
        public float mandibleSize = 0.5f;
        public float jawsSize = 0.5f;
        public float jawsPosition = 0.5f;
        public float cheekSize = 0.5f;
        public float cheekPosition = 0.5f;
        public float lowCheekPronounced = 0.5f;
        public float lowCheekPosition = 0.5f;
        public float foreheadSize = 0.5f;
        public float foreheadPosition = 0.5f;
        public float lipsSize = 0.5f;
        public float mouthSize = 0.5f;
        public float eyeRotation = 0.5f;
        public float eyeSize = 0.5f;
        public float breastSize = 0.5f;

        public string[] Names => fields.Select(_f => _f.Name).ToArray();

        public float[] Values => fields.Select(_f => (float)_f.GetValue(this)).ToArray();

        public void SetValue(int _index, float _value)
        {
            fields[_index].SetValue(this, _value);
        }
    }
}
