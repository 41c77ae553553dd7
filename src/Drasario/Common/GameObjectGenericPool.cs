/*
 * Pools GameObjects in separate stacks keyed by a hash of a component type list, so requests for
 * the same set of types share one stack. New finds or creates the stack for a key. It fills a new
 * stack with the initial buffer count of hidden, inactive objects parented under the container,
 * then pops one, falling back to Create when the stack is empty. Store(GameObject) rebuilds the
 * key from the MonoBehaviours on the object and pushes it back only if that key already has a
 * stack. When a prefab is set, it is instantiated instead of building objects from the type list.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Drasario.Common
{
    public class GameObjectGenericPool
    {
        private Dictionary<int, Stack<GameObject>> _stacks;
        private GameObject _prefab;
        private Transform _container;

        /// <summary>
        /// Reused buffer that GetComponents fills on each Store call, so Store does not allocate a
        /// new list every time.
        /// </summary>
        private List<MonoBehaviour> _monoBehaviours = new List<MonoBehaviour>(5);

        private int _initialBufferSize = 5;

        public GameObjectGenericPool(GameObject prefab, Transform container, int initialBufferSize)
        {
            _prefab = prefab;
            _container = container;
            _stacks = new Dictionary<int, Stack<GameObject>>();
            _initialBufferSize = initialBufferSize;
        }

        public GameObjectGenericPool(Transform container, int initialBufferSize)
        {
            _prefab = null;
            _container = container;
            _stacks = new Dictionary<int, Stack<GameObject>>(initialBufferSize);
            _initialBufferSize = initialBufferSize;
        }

        /// <summary>
        /// XORs the types' hash codes, so the key ignores order ([A, B] and [B, A] match). A null
        /// or empty array gives 0, the same key the prefab fallback in Store uses.
        /// </summary>
        private int GetComponentsHashCode(Type[] components)
        {
            int hashCode = 0;
            if (components != null)
            {
                for (int i = 0; i < components.Length; i++)
                {
                    hashCode ^= components[i].GetHashCode();
                }
            }

            return hashCode;
        }

        /// <summary>
        /// Same XOR scheme as the Type[] overload, but over the runtime types of the listed
        /// MonoBehaviours. An object built only from MonoBehaviour types therefore maps back to the
        /// key New used for it.
        /// </summary>
        private int GetComponentsHashCode(List<MonoBehaviour> monoBehaviours)
        {
            int hashCode = 0;
            for (int i = 0; i < monoBehaviours.Count; i++)
            {
                hashCode ^= monoBehaviours[i].GetType().GetHashCode();
            }

            return hashCode;
        }

        public GameObject New(Type[] components = null)
        {
            int componentsHashCode = GetComponentsHashCode(components);

            Stack<GameObject> currentPoolStack;
            if (_stacks.ContainsKey(componentsHashCode))
            {
                currentPoolStack = _stacks[componentsHashCode];
            }
            else
            {
                // First request for this key: the new stack is pre-filled with _initialBufferSize
                // objects. With a buffer of 5, this call creates five objects and the pop below
                // takes one, leaving four.
                currentPoolStack = new Stack<GameObject>(_initialBufferSize);
                _stacks.Add(componentsHashCode, currentPoolStack);
                Store(currentPoolStack, components, _initialBufferSize);
            }

            GameObject instance;
            if (currentPoolStack.Count > 0)
            {
                instance = currentPoolStack.Pop();
            }
            else
            {
                Logger.LogWarning(GetType().Name, "Pool is empty, create a new GO from scratch.");
                instance = Create(components);
            }

            // Detaches the object from the container and activates it, undoing the parenting and
            // deactivation that Create and Store apply to pooled objects.
            instance.transform.parent = null;
            instance.SetActive(true);
            return instance;
        }

        private GameObject Create(Type[] components)
        {
            GameObject instance;
            if (_prefab != null)
            {
                instance = GameObject.Instantiate(_prefab);
            }
            else
            {
                if(components != null)
                {
                    instance = new GameObject("Pooled", components);
                }
                else
                {
                    instance = new GameObject("Pooled");
                }
                
            }
            instance.SetActive(false);
            // HideAndDontSave keeps pooled objects out of the hierarchy view and out of saved
            // scenes while they wait.
            instance.hideFlags = HideFlags.HideAndDontSave;
            instance.transform.parent = _container;

            return instance;
        }

        public void Store(GameObject gameObject)
        {
            gameObject.GetComponents(_monoBehaviours);
            int componentsHashCode = GetComponentsHashCode(_monoBehaviours);
            // Prefab pools fall back to the key New uses when no type list is given.
            if (_prefab != null && !_stacks.ContainsKey(componentsHashCode))
            {
                componentsHashCode = GetComponentsHashCode((Type[])null);
            }

            // An object whose key has no stack is logged and left untouched rather than adopted.
            if (_stacks.ContainsKey(componentsHashCode))
            {
                _stacks[componentsHashCode].Push(gameObject);
                gameObject.SetActive(false);
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                gameObject.transform.parent = _container;
            }
            else
            {
                Logger.LogError(GetType().Name, "Cannot store this game object to pool : " + gameObject.name, gameObject);
            }
        }

        private void Store(Stack<GameObject> stack, Type[] components, int instanceCount)
        {
            for (int i = 0; i < instanceCount; i++)
            {
                stack.Push(Create(components));
            }
        }

        /// <summary>
        /// True only before any key has been requested or after Clear; a key whose stack has been
        /// popped empty still counts.
        /// </summary>
        public bool IsEmpty()
        {
            return _stacks.Count == 0;
        }

        /// <summary>
        /// Empties every stack and drops all keys, so the next New for any key builds a fresh
        /// buffer.
        /// </summary>
        public void Clear()
        {
            foreach(var pair in _stacks)
            {
                pair.Value.Clear();
            }
            _stacks.Clear();
        }
    }
}
