/*
 * Static tag checks for GameObjects: an object matches when its tag equals "DontSave" or any name
 * in AdditionnalTagNames. FindGameObjectsWithTag gathers the active matching objects from the
 * loaded scenes into one new list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    public class DontSave
    {
        public static bool Enabled = true;

        public static readonly string TagName = "DontSave";
        public static readonly string ReloadAfterSaveTagName = "ReloadAfterSave";

        public static List<string> AdditionnalTagNames = new List<string>();

        public static bool HasTag(GameObject gameObject)
        {
            string tag = gameObject.tag;

            if (tag == TagName)
            {
                return true;
            }

            for (int i = 0; i < AdditionnalTagNames.Count; i++)
            {
                if (AdditionnalTagNames[i] == tag)
                {
                    return true;
                }
            }

            return false;
        }

        public static List<GameObject> FindGameObjectsWithTag()
        {
            List<GameObject> gameObjectList = new List<GameObject>();

            // Unity throws if a tag is not defined in the tag manager; a name listed twice in
            // AdditionnalTagNames adds the same objects twice.
            gameObjectList.AddRange(GameObject.FindGameObjectsWithTag(TagName));

            for (int i = 0; i < AdditionnalTagNames.Count; i++)
            {
                gameObjectList.AddRange(GameObject.FindGameObjectsWithTag(AdditionnalTagNames[i]));
            }

            return gameObjectList;
        }
    }
}
