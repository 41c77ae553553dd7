/*
 * Gives each traffic car a random registration and draws it on its plate meshes by moving each
 * character mesh's UVs onto a glyph rectangle. When the owning TrafficActor reaches creation step
 * 2, GeneratePlateNumber picks a format from the race track's country. ProcessNumberPlates then
 * walks the child renderers, reads a settings name and a character index from each object name,
 * and points that mesh's UVs at the glyph for the matching character. Mesh copies made along the
 * way are kept in _meshes and destroyed in OnDestroy, which also removes the event handler added
 * in Start.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Race;
using Drasario.Racing.Actor;
using Drasario.Racing.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.GCU3.Actor
{
    [RequireComponent(typeof(TrafficActor))]
    public class TrafficActorNumberPlateController : MonoBehaviour
    {
        /// <summary>
        /// Glyph atlases, matched by Name against the second underscore-separated part of each
        /// renderer's object name. A null list stops plate processing with an error, while an empty
        /// list simply matches nothing.
        /// </summary>
        [SerializeField] private List<NumberPlateSettings> _settings;

        [HideInInspector] private TrafficActor _trafficActor;

        /// <summary>
        /// Per-object mesh copies created by ProcessCharacter; this component owns them and
        /// destroys them on teardown.
        /// </summary>
        private readonly List<Mesh> _meshes = new List<Mesh>();
        
        /// <summary>
        /// Serialized value is only a default: it is replaced by generated text at creation step 2,
        /// and becomes empty for countries with no format.
        /// </summary>
        [SerializeField] private string _registrationNumber = "GEAR.CLUB";
        
        private const int LETTER_ASCII_START_INDEX = 'A';
        private const int LETTER_ASCII_END_INDEX = 'Z' + 1; //Due to cs(for i < LETTER_ASCII_END_INDEX)
        
        private const int NUMBER_ASCII_START_INDEX = '0';
        private const int NUMBER_ASCII_END_INDEX = '9' + 1; //Due to cs(for i < NUMBER_ASCII_END_INDEX)

        /// <summary>
        /// Fallback character for positions past the end of the plate text, and the glyph tried
        /// when a character has none of its own.
        /// </summary>
        private static readonly char EmptyCharacter = ' ';
        private static readonly char Separator = '_';
        /// <summary>
        /// Object names are split on '_' and read at these positions, so a renderer named
        /// "Plate_Rear_Char_2" uses setting "Rear" and plate character 2; names with three or fewer
        /// parts are skipped.
        /// </summary>
        private static readonly int SettingsIndex = 1;
        private static readonly int CharacterIndex = 3;
        
        /// <summary>
        /// Letter pairs that GetConformPairLetter swaps for "EG" in French-format plates.
        /// </summary>
        private readonly string[] FORBIDDEN_PAIRS = new []{"HH", "SS"};
        private const char PLATE_CHAR_SEPERATOR = '-';

        private void Start()
        {
            _trafficActor = gameObject.GetComponent<TrafficActor>();
            if (_trafficActor != null)
            {
                _trafficActor.CreationStepChangedEvent += CreationStepChanged;
                // If the actor is already at step 2 or later when this starts, the handler runs at
                // once so the plate is still set up; otherwise it waits for the event.
                if (_trafficActor.CurrentCreationStep >= 2)
                {
                    CreationStepChanged(_trafficActor, 2);
                }
            }
        }

        private void OnDestroy()
        {
            if(_trafficActor != null)
            {
                _trafficActor.CreationStepChangedEvent -= CreationStepChanged;
            }
            _trafficActor = null;
            // The null check skips meshes that were already destroyed.
            for (int i = 0, count = _meshes.Count; i < count; i++)
            {
                if (_meshes[i] != null)
                {
                    Destroy(_meshes[i]);
                }
            }
            _meshes.Clear();
        }

        private void CreationStepChanged(IBuilderAccessor obj, int creationStep)
        {
            // Only step 2 does any work; every other step is ignored.
            if (creationStep != 2)
            {
                return;
            }

            if (_settings == null)
            {
                Common.Logger.LogError(GetType().Name, "No settings found, can't process plates, please add a NumberPlateSettings to this component");
            }
            else
            {
                // Text is generated first because ProcessNumberPlates reads _registrationNumber by
                // index.
                _registrationNumber = GeneratePlateNumber();
                ProcessNumberPlates();
            }
        }

        private void ProcessNumberPlates()
        {
            var meshes = _meshes;
            // Inactive children are included, so plates on hidden objects are set up too.
            var renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0, count = renderers.Length; i < count; i++)
            {
                var names = renderers[i].gameObject.name.Split(Separator);
                if (names.Length > CharacterIndex)
                {
                    var settingName = names[SettingsIndex];
                    var setting = _settings.Find(x => x.Name == settingName);
                    if (setting != null && int.TryParse(names[CharacterIndex], out int index))
                    {
                        char letter = EmptyCharacter;
                        // Positions past the end of the text stay blank; with an empty plate every
                        // slot takes the space glyph.
                        if (index < _registrationNumber.Length)
                        {
                            letter = _registrationNumber[index];
                        }

                        // Falls back to the space glyph's rect when the character has none; if
                        // neither exists, the mesh is left unchanged.
                        if (setting.Uvs.TryGetValue(letter, out var uvs) || setting.Uvs.TryGetValue(EmptyCharacter, out uvs))
                        {
                            ProcessCharacter(renderers[i].gameObject, uvs, ref meshes);
                        }
                    }
                }
            }
        }

        private static void ProcessCharacter(GameObject node, Rect uvs, ref List<Mesh> meshes)
        {
            var filter = node.GetComponentNoAlloc<MeshFilter>();
            var shared = filter.sharedMesh;
            // Only meshes with a non-negative instance ID are remapped.
            if (shared != null && shared.GetInstanceID() >= 0)
            {
                // Reading MeshFilter.mesh gives this object its own copy, so the shared asset and
                // other plates keep their UVs; the copy is recorded for later destruction.
                var mesh = filter.mesh;
                meshes.Add(mesh);
                var mesheUvs = mesh.uv;
                for (int i = 0, count = mesheUvs.Length; i < count; i++)
                {
                    // Maps each UV into the glyph rect. With min (0.25, 0) and size (0.125, 0.5),
                    // the UV (0.5, 1) becomes (0.3125, 0.5), so (0,0) lands on min and (1,1) on
                    // max.
                    mesheUvs[i] = Vector2.Scale(mesheUvs[i], uvs.size) + uvs.min;
                }
                mesh.uv = mesheUvs;
            }
        }
        
        private string GeneratePlateNumber()
        {
            var countryConfiguration = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>
                .Instance.GetCatalog<CountryCatalog>().Data.Configuration;

            Drasario.Core.UniqueId countryId;
            // Outside race mode the French format is used.
            if (GCU3RaceModeHelpers.TryGetGCU3RaceModeData(out var gcu3RaceModeData))
            {
                countryId = GCU3RaceModeHelpers.GetTrackCountry(gcu3RaceModeData.Race);
            }
            else
            {
                countryId = countryConfiguration.FranceCountryDescriptionUid;
            }

            var randomNumber = new System.Text.StringBuilder();
            // Japanese format is four random digits, for example "0427". Any country other than
            // the two handled here yields an empty string.
            if (countryId == countryConfiguration.JapanCountryDescriptionUid)
            {
                char thousands = (char) UnityEngine.Random.Range(NUMBER_ASCII_START_INDEX, NUMBER_ASCII_END_INDEX);
                char hundreds = (char) UnityEngine.Random.Range(NUMBER_ASCII_START_INDEX, NUMBER_ASCII_END_INDEX);
                char tens = (char) UnityEngine.Random.Range(NUMBER_ASCII_START_INDEX, NUMBER_ASCII_END_INDEX);
                char units = (char) UnityEngine.Random.Range(NUMBER_ASCII_START_INDEX, NUMBER_ASCII_END_INDEX);
                randomNumber.Append(thousands);
                randomNumber.Append(hundreds);
                randomNumber.Append(tens);
                randomNumber.Append(units);
            }else if (countryId == countryConfiguration.FranceCountryDescriptionUid)
            {
                // French format is two letters, dash, three digits, dash, two letters, for example
                // "KR-305-BT", with each letter pair checked against the forbidden list.
                var firstPair = new System.Text.StringBuilder();
                var secondPair = new System.Text.StringBuilder();
                char firstPairLetterOne = (char) UnityEngine.Random.Range(LETTER_ASCII_START_INDEX, LETTER_ASCII_END_INDEX);
                char firstPairLetterTwo = (char) UnityEngine.Random.Range(LETTER_ASCII_START_INDEX, LETTER_ASCII_END_INDEX);
                firstPair.Append(firstPairLetterOne).Append(firstPairLetterTwo);
                
                char secondPairLetterOne = (char) UnityEngine.Random.Range(LETTER_ASCII_START_INDEX, LETTER_ASCII_END_INDEX);
                char secondPairLetterTwo = (char) UnityEngine.Random.Range(LETTER_ASCII_START_INDEX, LETTER_ASCII_END_INDEX);
                secondPair.Append(secondPairLetterOne).Append(secondPairLetterTwo);
                
                char firstNumber = (char) UnityEngine.Random.Range(NUMBER_ASCII_START_INDEX, NUMBER_ASCII_END_INDEX);
                char secondNumber = (char) UnityEngine.Random.Range(NUMBER_ASCII_START_INDEX, NUMBER_ASCII_END_INDEX);
                char thirdNumber = (char) UnityEngine.Random.Range(NUMBER_ASCII_START_INDEX, NUMBER_ASCII_END_INDEX);
                randomNumber
                    .Append(GetConformPairLetter(firstPair.ToString()))
                    .Append(PLATE_CHAR_SEPERATOR)
                    .Append(firstNumber)
                    .Append(secondNumber)
                    .Append(thirdNumber)
                    .Append(PLATE_CHAR_SEPERATOR)
                    .Append(GetConformPairLetter(secondPair.ToString()));
            }

            return randomNumber.ToString();
        }
        
        // Replaces forbidden letter combinations
        private string GetConformPairLetter(string pair)
        {
            // The match is on the whole pair, so "HS" passes unchanged while "SS" becomes "EG".
            return FORBIDDEN_PAIRS.Contains(pair) ? "EG" : pair;
        }
    }
}
