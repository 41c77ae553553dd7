/*
 * Maps the characters of a registration string onto plate glyph meshes by rescaling each glyph
 * mesh's UV coordinates into a per-character atlas rectangle. Start looks up the actor's parts and
 * rendering modules and subscribes to part switches. It then either processes the plates at once,
 * when the creation step is 2 or more, or waits for AllPartsGraphicsUpdatedEvent.
 * ProcessNumberPlates scans every child renderer, including inactive ones, and reads a settings
 * name and a character position from tokens of each object name. It hands the rectangle it picks
 * to ProcessCharacter, and OnDestroy unsubscribes from both events.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Physics.DOTS;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Rendering
{
    [RequireComponent(typeof(VehicleActor))]
    public class VehicleNumberPlateController : MonoBehaviour
    {
        /// <summary>
        /// Characters are read by position, and any position past the end of this string falls back
        /// to a space.
        /// </summary>
        [SerializeField] private string _registrationNumber = "GEAR.CLUB";

        /// <summary>
        /// Entries are matched by Name against the second underscore-separated token of a
        /// renderer's object name; Find returns the first match, so a later entry with a duplicate
        /// name is never used.
        /// </summary>
        [SerializeField] private List<NumberPlateSettings> _settings;

        [HideInInspector] private VehicleActor _vehicleActor;
        [HideInInspector] private VehicleActorPartsModule _vehiclePartsModule;
        [HideInInspector] private VehicleActorRenderingModule _vehicleActorRenderingModule;

        /// <summary>
        /// Used when a position lies past the end of the registration string, and as the fallback
        /// lookup key when a character has no rectangle of its own.
        /// </summary>
        [HideInInspector] private static readonly char EmptyCharacter = ' ';
        [HideInInspector] private static readonly char Separator = '_';
        /// <summary>
        /// Token indices into the split object name, so a name needs at least four tokens; for
        /// example "A_Front_B_2" selects settings "Front" and character position 2.
        /// </summary>
        [HideInInspector] private static readonly int SettingsIndex = 1;
        [HideInInspector] private static readonly int CharacterIndex = 3;

        private void Start()
        {
            _vehicleActor = gameObject.GetComponent<VehicleActor>();

            if (_vehicleActor != null)
            {
                _vehiclePartsModule = _vehicleActor.PartsModule as VehicleActorPartsModule;
                _vehicleActorRenderingModule = _vehicleActor.RenderingModule as VehicleActorRenderingModule;

                if (_vehiclePartsModule != null)
                {
                    _vehiclePartsModule.PartsSwitchedEvent += OnPartChanged;
                }

                // When the step is below 2 and no rendering module was found, plates are only
                // processed after a later part switch.
                if (_vehicleActor.CurrentCreationStep >= 2)
                {
                    ProcessNumberPlates();
                }
                else if (_vehicleActorRenderingModule != null)
                {
                    _vehicleActorRenderingModule.AllPartsGraphicsUpdatedEvent += ProcessNumberPlates;
                }
            }
        }

        /// <summary>
        /// Any part switch reprocesses every plate; the switched parts and the save flag are
        /// ignored.
        /// </summary>
        private void OnPartChanged(List<VehiclePart> list, bool save)
        {
            ProcessNumberPlates();
        }

        private void OnDestroy()
        {
            if (_vehiclePartsModule != null)
            {
                _vehiclePartsModule.PartsSwitchedEvent -= OnPartChanged;
            }

            if (_vehicleActorRenderingModule != null)
            {
                _vehicleActorRenderingModule.AllPartsGraphicsUpdatedEvent -= ProcessNumberPlates;
            }

            _vehicleActorRenderingModule = null;
            _vehiclePartsModule = null;
            _vehicleActor = null;
        }

        private void ProcessNumberPlates()
        {
            if (_settings == null)
            {
                Logger.LogError(GetType().Name,
                    "No settings found, can't process plates, please add a NumberPlateSettings to this component");
                return;
            }

            var meshes = new List<Mesh>(16);
            var renderers = GetComponentsInChildren<Renderer>(true);

            for (int i = 0, count = renderers.Length; i < count; ++i)
            {
                var names = renderers[i].gameObject.name.Split(Separator);

                if (names.Length > CharacterIndex)
                {
                    var settingName = names[SettingsIndex];
                    var setting = _settings.Find(x => x.Name == settingName);

                    // A renderer is skipped if its settings name matches no entry or its fourth
                    // token is not an integer.
                    if (setting != null && int.TryParse(names[CharacterIndex], out int characterIndex))
                    {
                        var character = EmptyCharacter;

                        if (characterIndex < _registrationNumber.Length)
                        {
                            character = _registrationNumber[characterIndex];
                        }

                        // Lookup order is the character itself, then the space entry; if neither
                        // exists, that glyph mesh keeps its current UVs.
                        if (setting.Uvs.TryGetValue(character, out var uvs) ||
                            setting.Uvs.TryGetValue(EmptyCharacter, out uvs))
                        {
                            ProcessCharacter(renderers[i].gameObject, uvs, ref meshes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each UV is remapped as uv * size + min, so the unit square lands on the rectangle; with
        /// min (0.25, 0.5) and size (0.125, 0.25), uv (1, 1) becomes (0.375, 0.75). Only a shared
        /// mesh with a non-negative instance ID is rewritten, and reading filter.mesh gives the
        /// filter its own mesh instance, so the edit does not go into the shared asset.
        /// </summary>
        private static void ProcessCharacter(GameObject node, Rect uvs, ref List<Mesh> meshes)
        {
            var filter = node.GetComponentNoAlloc<MeshFilter>();
            var sharedMesh = filter.sharedMesh;

            if (sharedMesh != null && sharedMesh.GetInstanceID() >= 0)
            {
                var mesh = filter.mesh;
                var uvsArray = mesh.uv;

                for (int i = 0, count = uvsArray.Length; i < count; ++i)
                {
                    uvsArray[i] = uvsArray[i] * uvs.size + uvs.min;
                }

                mesh.uv = uvsArray;
            }
        }
    }
}
