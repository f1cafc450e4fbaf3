// Stand-in for the game's own types (its Reptile assembly): only the members that the plugin and
// its patches read, and what the host needs to set them. Not the game's code. slopeSlide,
// superSlide and cornering are stand-in names for flags the game's public API was not seen to expose.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Reptile
{
    public enum MoveStyle { ON_FOOT, BMX, SKATEBOARD, INLINE, SPECIAL_SKATEBOARD }

    public class PlayerMoveStyleProps
    {
        public GameObject bmxFrame, bmxHandlebars, bmxWheelF, bmxWheelR, bmxGear, bmxPedalL, bmxPedalR;
        public GameObject skateboard, skateR, skateL, specialSkateBoard;
    }

    public class CharacterVisual : MonoBehaviour
    {
        public Transform root;
        public SkinnedMeshRenderer mainRenderer;
        public PlayerMoveStyleProps moveStyleProps;
        public MoveStyle moveStyle;
    }

    public class Player : MonoBehaviour
    {
        public CharacterVisual characterVisual;
        public Ability ability;
        public bool boosting;
        private Vector3 lastPosition;
        private float totalSpeed;
        private bool updatedBefore;

        public float GetTotalSpeed() => totalSpeed;

        /// <summary>
        /// The game runs this once a frame for every player. Here it only measures the speed, from
        /// how far the player moved since the last frame's update.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayer()
        {
            Vector3 position = transform.position;
            totalSpeed = updatedBefore && Time.deltaTime > 0f ? (position - lastPosition).magnitude / Time.deltaTime : 0f;
            lastPosition = position;
            updatedBefore = true;
        }
    }

    public class Ability { }

    public class GroundTrickAbility : Ability
    {
        public bool boostTrick;
    }

    public class AirTrickAbility : Ability
    {
        public enum TrickType { REGULAR_TRICK, BOOST_TRICK }

        public TrickType trickType;
    }

    public class SlideAbility : Ability
    {
        public bool slopeSlide, superSlide;
    }

    public class AirDashAbility : Ability { }

    public class GrindAbility : Ability
    {
        public float trickTimer;
        public bool curTrickBoost, cornering;
    }

    public class WorldHandler : MonoBehaviour
    {
        public static WorldHandler instance;
        private Player currentPlayer;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        public Player GetCurrentPlayer() => currentPlayer;
        public void SetCurrentPlayer(Player player) => currentPlayer = player;
    }
}
