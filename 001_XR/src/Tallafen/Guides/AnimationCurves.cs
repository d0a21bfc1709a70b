/*
 * Holds a set of AnimationCurve assets assigned in the Inspector on one scene object and exposes
 * them read-only through a static Instance. Other code, such as the tool fade coroutines, can then
 * evaluate shared easing curves without holding its own references.
 */
using UnityEngine;
namespace Tallafen.Guides {
    public class AnimationCurves : MonoBehaviour {
        public static AnimationCurves Instance { get; private set; }
        [SerializeField] private AnimationCurve _linearCurve;
        [SerializeField] private AnimationCurve _linearFlat;
        [Space]
        [SerializeField] private AnimationCurve _logCurve;
        [SerializeField] private AnimationCurve _reverseLogCurve;
        [SerializeField] private AnimationCurve _expCurve;
        [SerializeField] private AnimationCurve _reverseExpCurve;
        [Space]
        [SerializeField] private AnimationCurve _positiveQuadratic;
        [SerializeField] private AnimationCurve _flatPositiveQuadratic;
        [Space]
        [SerializeField] private AnimationCurve _negativeQuadratic;
        [SerializeField] private AnimationCurve _flatNegativeQuadratic;

        public AnimationCurve Linear { get { return _linearCurve; } }
        public AnimationCurve LinearFlat { get { return _linearFlat; } }


        public AnimationCurve Log { get { return _logCurve; } }
        public AnimationCurve ReverseLogCurve { get { return _reverseLogCurve; } }

        public AnimationCurve Exp { get { return _expCurve; } }
        public AnimationCurve ReverseExpCurve { get { return _reverseExpCurve; } }

        public AnimationCurve PositiveQuadratic { get { return _positiveQuadratic; } }
        public AnimationCurve FlatPositiveQuadratic { get { return _flatPositiveQuadratic; } }

        public AnimationCurve NegativeQuadratic { get { return _negativeQuadratic; } }
        public AnimationCurve FlatNegativeQuadratic { get { return _flatNegativeQuadratic; } }

        /// <summary>
        /// Only the first instance to wake claims Instance, and later copies are not reachable
        /// through it. Code that reads Instance before any Awake has run gets null.
        /// </summary>
        private void Awake() {
            if(Instance == null)
                Instance = this;
        }
    }
}
