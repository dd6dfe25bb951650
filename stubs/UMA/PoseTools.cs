// Stand-in for the UMA avatar library's expression player, not the library itself: it holds the
// pose values and settings and animates nothing.
using UnityEngine;

namespace UMA.PoseTools
{
    public class ExpressionPlayer : MonoBehaviour
    {
        public static readonly string[] PoseNames =
        {
            "neckUp_Down", "neckLeft_Right", "neckTiltLeft_Right", "headUp_Down", "headLeft_Right", "headTiltLeft_Right",
            "jawOpen_Close", "jawForward_Back", "jawLeft_Right", "mouthLeft_Right", "mouthUp_Down", "mouthNarrow_Pucker",
            "leftMouthSmile_Frown", "rightMouthSmile_Frown", "leftCheekPuff_Squint", "rightCheekPuff_Squint", "noseSneer",
            "leftEyeOpen_Close", "rightEyeOpen_Close", "leftEyeUp_Down", "rightEyeUp_Down", "leftEyeIn_Out", "rightEyeIn_Out",
            "browsIn", "leftBrowUp_Down", "rightBrowUp_Down", "midBrowUp_Down"
        };

        float[] values = new float[PoseNames.Length];

        public bool overrideMecanimNeck;
        public bool overrideMecanimHead;
        public bool overrideMecanimJaw;
        public bool overrideMecanimEyes;
        public bool enableBlinking;
        public bool enableSaccades;
        public float minBlinkDelay;
        public float maxBlinkDelay;
        public UMAExpressionSet expressionSet;

        public float[] Values
        {
            get => (float[])values.Clone();
            set => values = (float[])value.Clone();
        }

        /// <summary>Releases the pose: every value back to zero.</summary>
        public void Reset()
        {
            values = new float[PoseNames.Length];
        }
    }

    /// <summary>
    /// The empty body here leaves any pose values set on the avatar without effect on its bones,
    /// whereas UMA's expression player drives the face and neck bones from these values every
    /// frame.
    /// </summary>
    public class UMAExpressionPlayer : ExpressionPlayer
    {
    }
}
