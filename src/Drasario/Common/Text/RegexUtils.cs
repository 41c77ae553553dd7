/*
 * Lightweight string matching that can be set up in the Unity inspector. A CheapRegex combines
 * operands, and each operand tests the input against a list of texts with one string operation:
 * contains, ends with or starts with. Both levels combine their results the same way with AND, OR
 * or XOR, stop as soon as the result is known, and treat an empty list as a match. XOR here means
 * exactly one match, not odd parity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Text
{
    [System.Serializable]
    public class CheapRegexOperand
    {
        /// <summary>
        /// Member values index Functors, so this order must stay in step with that array.
        /// </summary>
        public enum CheapRegexOperation
        {
            Contains,
            EndsWith,
            StartsWith,
        }

        [UnityEngine.SerializeField] CheapRegexOperand.CheapRegexOperation _operation;
        /// <summary>
        /// Defaults to OR, so with several texts one match is enough.
        /// </summary>
        [UnityEngine.SerializeField] CheapRegexOperator _operator = CheapRegexOperator.OR;
        [UnityEngine.SerializeField] List<string> _texts = new List<string>();

        public CheapRegexOperator Operator { get => _operator; set => _operator = value; }
        public CheapRegexOperand.CheapRegexOperation Operation { get => _operation; set => _operation = value; }
        public List<string> Texts { get => _texts; set => _texts = value; }

        /// <summary>
        /// One matcher per operation, in enum order.
        /// </summary>
        private static readonly MatchOperationFunctor[] Functors = new MatchOperationFunctor[]
        {
            MatchContains,
            MatchEndsWith,
            MatchStartsWith
        };

        /// <summary>
        /// Called by CheapRegex.IsMatch for each operand it still needs.
        /// </summary>
        internal bool IsMatch(string input)
        {
            if (_texts.Count == 0) return true;

            MatchOperationFunctor matchOperationFunctor = Functors[(int)_operation];

            switch (_operator)
            {
                case CheapRegexOperator.AND:
                {
                    foreach (string text in _texts)
                    {
                        if(matchOperationFunctor(text, input) == false)
                        {
                            return false;
                        }
                    }

                    return true;
                }
                case CheapRegexOperator.OR:
                {
                    foreach (string text in _texts)
                    {
                        if (matchOperationFunctor(text, input) == true)
                        {
                            return true;
                        }
                    }

                    return false;
                }
                // Exactly one match is required: with Contains and texts "a" and "b", input "ac"
                // passes but "abc" fails on its second match.
                case CheapRegexOperator.XOR:
                {
                    bool matchStatus = false;

                    foreach (string text in _texts)
                    {
                        if (matchOperationFunctor(text, input) == true)
                        {
                            if(matchStatus == true)
                            {
                                return false;
                            }

                            matchStatus = true;
                        }
                    }

                    return matchStatus;
                }
                // Any operator value other than AND, OR and XOR throws NotImplementedException.
                default:
                {
                    throw new NotImplementedException();
                }
            }
        }

        private delegate bool MatchOperationFunctor(string text, string input);

        /// <summary>
        /// The configured text is searched for inside the input, not the other way round. Contains
        /// compares ordinally, while StartsWith and EndsWith with a string argument use the current
        /// culture.
        /// </summary>
        private static bool MatchContains(string text, string input) => input.Contains(text);
        private static bool MatchEndsWith(string text, string input) => input.EndsWith(text);
        private static bool MatchStartsWith(string text, string input) => input.StartsWith(text);
    }

    [System.Serializable]
    public class CheapRegex
    {
		/// <summary>
		/// Defaults to OR, so any one operand matching is enough.
		/// </summary>
		[UnityEngine.SerializeField] CheapRegexOperator _operator = CheapRegexOperator.OR;
        [UnityEngine.SerializeField] List<CheapRegexOperand> _operands = new List<CheapRegexOperand>();

		public CheapRegexOperator Operator { get => _operator; set => _operator = value; }
        public List<CheapRegexOperand> Operands { get => _operands; set => _operands = value; }

        public bool IsMatch(string input)
        {
            if (_operands.Count == 0) return true;

            // Combines whole operands by the same rules each operand applies to its texts; for
            // example, AND of a StartsWith operand and an EndsWith operand requires both the
            // prefix and the suffix.
            switch (_operator)
            {
                case CheapRegexOperator.AND:
                {
                    foreach(CheapRegexOperand operand in _operands)
                    {
                        if(operand.IsMatch(input) == false)
                        {
                            return false;
                        }
                    }

                    return true;
                }
                case CheapRegexOperator.OR:
                {
                    foreach (CheapRegexOperand operand in _operands)
                    {
                        if (operand.IsMatch(input) == true)
                        {
                            return true;
                        }
                    }

                    return false;
                }
                // At this level, XOR means exactly one operand matches.
                case CheapRegexOperator.XOR:
                {
                    bool matchStatus = false;

                    foreach (CheapRegexOperand operand in _operands)
                    {
                        if (operand.IsMatch(input) == true)
                        {
                            if(matchStatus == true)
                            {
                                return false;
                            }

                            matchStatus = true;
                        }
                    }

                    return matchStatus;
                }
                default:
                {
                    throw new NotImplementedException();
                }
            }
        }
    }
}
