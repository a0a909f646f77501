/*
 * Managed list of WFP rules that the native module reads through IWfpRulesList, either by count
 * and index or by callback. Every member takes the same LoggingMonitorLock, passing its own name
 * for the log, and releases it in finally. OnRulesChanged fires after each add or clear, except
 * between BeginTransaction and EndTransaction. Changes in that window are batched, and
 * EndTransaction raises the event once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorlaTor.Core.WfpModuleApi
{
    internal class WfpRulesList : IWfpRulesList
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("wfp");

        private readonly List<WfpRule> _rules = new List<WfpRule>();
        private readonly LoggingMonitorLock _rulesLock = new LoggingMonitorLock();

        public event EventHandler OnRulesChanged;

        /// <summary>
        /// A plain flag, not a counter, so the first EndTransaction ends any number of nested
        /// BeginTransaction calls.
        /// </summary>
        private bool _inTransaction;

        #region IWfpRulesList
        public void AddRule(WfpRule rule)
        {
            try
            {
                _rulesLock.Wait(nameof(AddRule));
                _rules.Add(rule);
                // Handlers run while the lock is still held, so they see the list as just changed.
                if (!_inTransaction)
                    OnRulesChanged?.Invoke(this, null);
            }
            finally
            {
                _rulesLock.Release(nameof(AddRule));
            }
        }

        public void ClearRules()
        {
            try
            {
                _rulesLock.Wait(nameof(ClearRules));
                _rules.Clear();
                if (!_inTransaction)
                    OnRulesChanged?.Invoke(this, null);
            }
            finally
            {
                _rulesLock.Release(nameof(ClearRules));
            }
        }

        public void BeginTransaction()
        {
            try
            {
                _rulesLock.Wait(nameof(BeginTransaction));
                _inTransaction = true;
            }
            finally
            {
                _rulesLock.Release(nameof(BeginTransaction));
            }
        }

        public void EndTransaction()
        {
            try
            {
                _rulesLock.Wait(nameof(EndTransaction));
                _inTransaction = false;
                // Raised every time, even when no rule changed or no transaction was open.
                OnRulesChanged?.Invoke(this, null);
            }
            finally
            {
                _rulesLock.Release(nameof(EndTransaction));
            }
        }

        public void GetCount(ref uint count)
        {
            try
            {
                _rulesLock.Wait(nameof(GetCount));
                count = (uint)_rules.Count;
            }
            finally
            {
                _rulesLock.Release(nameof(GetCount));
            }
        }

        public void GetRuleByIndex(
            [In, MarshalAs(UnmanagedType.I4)]
            int index,
            [In, Out]
            ref WfpRule rule)
        {
            // A negative index is rejected before locking; the upper bound is checked under the
            // lock because the count can change between calls.
            if (index < 0)
                throw new COMException("index out of bounds " + index, WfpApiConstants.WFP_API_E_INVALID_PARAMETER);
            try
            {
                _rulesLock.Wait(nameof(GetRuleByIndex));
                if (index >= _rules.Count)
                    throw new COMException("index out of bounds " + index, WfpApiConstants.WFP_API_E_INVALID_PARAMETER);
                rule = _rules[index];
            }
            finally
            {
                _rulesLock.Release(nameof(GetRuleByIndex));
            }
        }

        public void ForEachRule(
            [In, MarshalAs(UnmanagedType.FunctionPtr)]
                WFP_API_RULE_CALLBACK callback,
            [In]
                IntPtr context)
        {
            if (callback == null)
                throw new ArgumentNullException("No callback provided");
            try
            {
                _rulesLock.Wait(nameof(ForEachRule));
                foreach (var rule in _rules)
                {
                    try
                    {
                        // The callback gets a local variable by ref, so assigning to it does not
                        // replace the list's entry.
                        var r = rule;
                        // A false return stops the loop by throwing a COMException that carries
                        // the success-kind cancelled code. The exception leaves through finally,
                        // so the lock is still released.
                        if (!callback(ref r, context))
                            throw new COMException("Callback cancelled processing", WfpApiConstants.WFP_API_S_CANCELLED);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            finally
            {
                _rulesLock.Release(nameof(ForEachRule));
            }
        }
        #endregion
    }
}
