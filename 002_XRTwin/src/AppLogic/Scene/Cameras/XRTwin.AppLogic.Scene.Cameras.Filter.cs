/*
 * Selects cameras for a given context in two stages. Each CameraRule pairs a context condition
 * with a camera filter. CameraRuleEngine.Run first collects the filters of every rule whose
 * condition holds for the Context, then adds each camera once for every one of those filters it
 * passes. CameraFilter needs an exact role and view type, and needs every flag of its mode to be
 * set on the camera's mode. An empty filter set, an empty camera result, or several cameras when a
 * single one is wanted are only logged as warnings; the result is still returned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin.AppLogic.Scene.Cameras
{
    public class CameraFilter : ICameraFilter
    {
        #region Fields

        private readonly Role m_role;
        private readonly Mode m_mode;
        private readonly ViewType m_viewType;

        #endregion Fields

        #region Life Cycle

        public CameraFilter(ViewType p_viewType, Role p_role, Mode p_mode)
        {
            m_role = p_role;
            m_mode = p_mode;
            m_viewType = p_viewType;
        }

        #endregion Life Cycle

        #region Methods

        public bool Evaluate(CameraData p_cameraData)
        {
            // The mode test is a flag subset check. A camera mode of EDITOR|PLAY with a filter
            // mode of PLAY gives (EDITOR|PLAY)&PLAY == PLAY, so it matches. A camera mode of PLAY
            // with a filter mode of EDITOR|PLAY gives PLAY, which is not EDITOR|PLAY, so it fails.
            if (p_cameraData.Role == m_role && p_cameraData.ViewType == m_viewType && (p_cameraData.Mode & m_mode) == m_mode)
            {
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            return $"{GetType().Name} : Return camera where Role == {m_role}, ViewType == {m_viewType}, Mode == {m_mode}";
        }

        /// <summary>
        /// Reports the outcome of each of the three comparisons on its own, which shows why a
        /// camera failed Evaluate. The mode part uses the same bitwise test as Evaluate.
        /// </summary>
        public string ToString(CameraData p_cameraData)
        {
            return $"{GetType().Name} TEST_CAMERA_FILTER " +
                    $"p_cameraData.Role ({p_cameraData.Role}) == m_role({m_role}) : {p_cameraData.Role == m_role}  // " +
                    $"p_cameraData.ViewType ({p_cameraData.ViewType}) == m_viewType ({m_viewType}) : {p_cameraData.ViewType == m_viewType}  // " +
                    $"p_cameraData.Mode({p_cameraData.Mode}).HasFlag(m_mode ({m_mode})) : {((p_cameraData.Mode & m_mode) == m_mode)}";
        }

        #endregion Methods
    }

    public class CameraRule
    {
        #region Properties

        public IContextCondition Condition { get; }
        public ICameraFilter Filter { get; }

        #endregion Properties

        #region Life Cycle

        public CameraRule(IContextCondition p_condition, ICameraFilter p_filter)
        {
            this.Condition = p_condition;
            this.Filter = p_filter;
        }

        #endregion Life Cycle
    }

    public class CameraRuleEngine
    {
        #region Fields

        private readonly string m_name;
        private readonly List<CameraRule> m_rules;
        private readonly bool m_provideSingleCamera;

        #endregion Fields

        #region Life Cycle

        /// <summary>
        /// The rule list is kept by reference, so later changes the caller makes to it affect later
        /// runs; the name and the single-camera flag are stored as given.
        /// </summary>
        public CameraRuleEngine(string p_name, List<CameraRule> p_rules, bool p_provideSingleCamera = false)
        {
            if (p_rules == null)
            {
                throw new ArgumentNullException("p_rules");
            }
            this.m_rules = p_rules;
            this.m_name = p_name;
            this.m_provideSingleCamera = p_provideSingleCamera;
        }

        #endregion Life Cycle

        #region Methods

        /// <summary>
        /// Filters are resolved from the context before cameras are tested. The two checks only
        /// log, so the result may be empty, may hold several cameras when one is wanted, and may
        /// hold the same camera more than once.
        /// </summary>
        public List<CameraData> Run(Context p_context, IReadOnlyList<CameraData> p_cameraDatas)
        {
            var l_cameraFilters = GetCameraFilters(p_context);
            TestResultingFilters(l_cameraFilters);
            var l_filteredCameraDatas = GetCameraDatas(l_cameraFilters, p_cameraDatas);
            TestResultingCameraNumber(l_filteredCameraDatas, l_cameraFilters);

            return l_filteredCameraDatas;
        }

        private List<ICameraFilter> GetCameraFilters(Context p_context)
        {
            var l_filters = new List<ICameraFilter>();
            foreach (var l_rule in m_rules)
            {
                // Rules are evaluated in list order, and the filter of every matching rule is
                // kept, so several filters can be active at once.
                if (l_rule.Condition.Evaluate(p_context))
                {
                    l_filters.Add(l_rule.Filter);
                }
            }
            return l_filters;
        }

        private List<CameraData> GetCameraDatas(List<ICameraFilter> p_filters, IReadOnlyList<CameraData> p_cameraDatas)
        {
            var l_filteredCameraDatas = new List<CameraData>();
            foreach (var l_cameraData in p_cameraDatas)
            {
                // A camera passing two filters is added twice. Such duplicates also count toward
                // the single-camera warning.
                foreach (var l_filter in p_filters)
                {
                    if (l_filter.Evaluate(l_cameraData))
                    {
                        l_filteredCameraDatas.Add(l_cameraData);
                    }
                }
            }
            return l_filteredCameraDatas;
        }

        private void TestResultingFilters(List<ICameraFilter> p_cameraFilters)
        {
            if (p_cameraFilters.Count == 0)
            {
                Debug.LogWarning($"{GetType().Name} : p_cameraFilters must contain at least one filter");
            }
        }

        private void TestResultingCameraNumber(List<CameraData> p_filteredCameraDatas, List<ICameraFilter> p_cameraFilters)
        {
            if (p_filteredCameraDatas.Count == 0)
            {
                Debug.LogWarning($"{GetType().Name} : l_filteredCameraDatas must contain at least one camera. " +
                                $"Filters : {p_cameraFilters.Count} \n{GetFiltersString(p_cameraFilters)}");
            }

            // Having several cameras is only reported when this engine was built to provide a
            // single camera.
            if (p_filteredCameraDatas.Count > 1 && m_provideSingleCamera)
            {
                Debug.LogWarning($"{GetType().Name} : l_filteredCameraDatas cannot contain more than one camera. " +
                                $"Filters : {p_cameraFilters.Count} \n{GetFiltersString(p_cameraFilters)}");
            }
        }

        /// <summary>
        /// Joins each filter's description, one per line, for the warning messages.
        /// </summary>
        private string GetFiltersString(List<ICameraFilter> p_cameraFilters)
        {
            string l_outString = string.Empty;
            foreach (var l_filter in p_cameraFilters)
            {
                l_outString += l_filter.ToString();
                l_outString += "\n";
            }
            return l_outString;
        }

        #endregion Methods
    }
}
