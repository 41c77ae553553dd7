/*
 * Finds the single most specialized implementation of a proxy interface among the types returned
 * by ReflectionTools and instantiates it with its parameterless constructor. The instanciating
 * type itself is removed from the candidates. With no candidate, it logs and throws; with one, it
 * creates it directly. Several candidates are accepted only when they form a single inheritance
 * chain, in which case the deepest type is created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

namespace Drasario.Common
{
    
    public static class ProxyActivator
    {
        public static T_ProxyType Create<T_ProxyType>(Type instanciatingType)
            where T_ProxyType : IProjectProxy
        {
            var proxyList = ReflectionTools.FindInheritedTypes<T_ProxyType>(false);
            if (proxyList != null && proxyList.Contains(instanciatingType)) proxyList.Remove(instanciatingType);
            if (proxyList == null || proxyList.Count == 0)
            {
                string errorContent = $"<b>[{instanciatingType.Name}]</b> No {typeof(T_ProxyType).Name} was found in current project. This is mandatory so that {instanciatingType.Name} can work as intented !";
                Debug.LogError(errorContent);
                throw new AmbiguousMatchException($"No {typeof(T_ProxyType).Name} in the project !");
            }
            else if (proxyList.Count > 1)
            {
                // If there is several proxies, select the one that has the least distance with instanciating type
                // So that we can always instanciate a specialized type, in case this instanciating script is inherited.
                // Exception is thrown if there are two distinct hierarchies.
                
                List<Type> allHierarchies = new List<Type>();
                
                // allHierarchies is kept most-derived first. Example with proxies B : A and C : B,
                // where A's base is the instanciating type: B gives [B, A]. C is then inserted at
                // 0, and its base B equals the old head at index 1, so the link holds and C is
                // created. A sibling D : A would climb past the head without meeting it and throw.
                foreach(var t in proxyList)
                {
                    if(allHierarchies.Contains(t)) continue;
                    Type baseType = t;
                    int distance = 0;
                    // The first type walked starts the list, so it needs no link.
                    bool linkFound = allHierarchies.Count == 0;
                    // The walk stops at the instanciating type, which is never added, or climbs to
                    // the root of the type tree when the type does not derive from it.
                    while(baseType != instanciatingType && baseType != null)
                    {
                        allHierarchies.Insert(distance++, baseType);
                        baseType = baseType.BaseType;
                        if (allHierarchies.Count > distance && allHierarchies[distance] == baseType)
                        {
                            linkFound = true;
                            break;
                        }
                    }
                    if (!linkFound)
                    {
                        string errorContent = $"<b>[{instanciatingType.Name}]</b> Ambiguous specialization of {typeof(T_ProxyType).Name} in current project. The only way that the ProxyActivator can handle several proxies is if they are of the same hierarchy! " + 
                                                    $"ONLY in editor, most specialized of the first hierarchy is chosen ({proxyList[0].Name}). Details in next log.";
                        Debug.LogError(errorContent);
                        // The newly walked chain sits at the front, at indices 0 to distance - 1,
                        // followed by the list built so far; the two ranges are logged as separate
                        // hierarchies.
                        List<Type> firstHierarchy = allHierarchies.GetRange(distance, allHierarchies.Count - distance);
                        List<Type> secondHierarchy = allHierarchies.GetRange(0, distance);

                        Debug.Log($"<b>[{instanciatingType.Name}]</b> Details about ambiguous proxy activation : Hierarchy 1 : {firstHierarchy.ToEnumerationString(", ")} \n Hierarchy 2 : {secondHierarchy.ToEnumerationString(", ")}.");
                        throw new AmbiguousMatchException($"More than one {typeof(T_ProxyType).Name} in the project !");                        
                    }
                }
                // Index 0 holds the deepest type walked, the most specialized proxy.
                return (T_ProxyType)Activator.CreateInstance(allHierarchies[0]);
            }
            else
            {
                return (T_ProxyType)Activator.CreateInstance(proxyList[0]);
            }
        }
    }
}
