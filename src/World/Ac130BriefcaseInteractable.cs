/*
 * The in-world laptop: one per case record, made by the spawner and kept in step with the record
 * through ApplyRecord. It is a crosshair target of the game, so interacting with it asks the host
 * for a pickup; the crosshair patch ranks every live laptop through All, CanBePickedUp and AimHit.
 */
using System.Collections.Generic;
using GaltaRia.Net;
using UnityEngine;

namespace GaltaRia.World
{
    public sealed class Ac130BriefcaseInteractable : MonoBehaviour, ICrosshairTarget
    {
        /// <summary>
        /// Live laptops in the order they were made; each leaves the list when destroyed.
        /// </summary>
        public static readonly List<Ac130BriefcaseInteractable> All = [];

        private const float InteractionDistance = 3f;

        private Ac130BriefcaseSpawner.CaseRecord _shown;
        private BoxCollider _collider;
        private Ac130Models.BriefcaseVisualRefs _visual;

        public BriefcaseState State => _shown.State;
        public ulong CarrierSteamId => _shown.CarrierSteamId;
        public bool CanBePickedUp => State == BriefcaseState.WorldGround || State == BriefcaseState.KingHeld;

        private void Awake() => All.Add(this);
        private void OnDestroy() => All.Remove(this);

        public float GetInteractionDistance() => InteractionDistance;

        /// <summary>
        /// The interact key on this laptop: a pickup request that the host checks.
        /// </summary>
        public void Interact(FirstPersonController player) => Ac130NetSync.RequestPickupBriefcase(_shown.Id);

        /// <summary>
        /// True when the ray meets the laptop's collider within maxDistance; t is the distance
        /// along the ray.
        /// </summary>
        public bool AimHit(Ray ray, float maxDistance, out float t)
        {
            t = 0f;
            if (_collider == null || !_collider.Raycast(ray, out var hit, maxDistance)) return false;
            t = hit.distance;
            return true;
        }

        /// <summary>
        /// Builds the visual under this object and a collider around it on the interactable
        /// layer, then shows the record.
        /// </summary>
        public void Init(Ac130BriefcaseSpawner.CaseRecord rec)
        {
            _visual = Ac130Models.BuildWorldBriefcase(transform);
            _collider = gameObject.AddComponent<BoxCollider>();
            _collider.center = new Vector3(0f, 0.09f, 0.02f);
            _collider.size = new Vector3(0.6f, 0.18f, 0.5f);
            gameObject.layer = Ac130Models.GetInteractableLayer();
            ApplyRecord(rec, true);
        }

        /// <summary>
        /// Shows the record: on the ground, or in the King's hands, at its position and yaw;
        /// hidden while carried; removed once consumed. Unless force is set, a record that matches
        /// what is shown changes nothing.
        /// </summary>
        public void ApplyRecord(Ac130BriefcaseSpawner.CaseRecord rec, bool force)
        {
            if (!force && rec.Equals(_shown)) return;
            _shown = rec;

            if (State == BriefcaseState.Consumed)
            {
                Destroy(gameObject);
                return;
            }

            transform.position = rec.Position;
            transform.rotation = Quaternion.Euler(0f, rec.Yaw, 0f);
            gameObject.SetActive(State != BriefcaseState.Carried);
            _visual.KingHandsRoot.SetActive(State == BriefcaseState.KingHeld);
        }
    }
}
