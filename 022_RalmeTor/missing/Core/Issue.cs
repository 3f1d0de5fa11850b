/*
 * Scene validation before a simulation. An Issue records a level, the offending component, a
 * message and a proposed remedy. CheckScene keeps named check modules in a dictionary.
 * ResearchModules makes sure a caller's option list names every module, and Check runs every
 * module whose option is missing or enabled. Check collects the issues and, unless it is a dry
 * run, the components a module repaired. Each module finds its targets by scanning the loaded
 * scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalmeTor.Core
{
    /// <summary>A problem a scene check found on an object, with how to solve it.</summary>
    public class Issue
    {
        public enum LEVEL { INFO, WARNING, ERROR, FATAL }

        public LEVEL level;
        public UnityEngine.Component obj;
        public string message;
        public string solutionProposed;

        public Issue(LEVEL level, UnityEngine.Component obj, string message, string solutionProposed = "")
        {
            this.level = level;
            this.obj = obj;
            this.message = message;
            this.solutionProposed = solutionProposed;
        }
    }

    /// <summary>
    /// Checks the scene before a simulation. Each module is one kind of check and can be switched
    /// off through its option; a check that is not a dry run also repairs what it can and lists
    /// the components it changed.
    /// </summary>
    public class CheckScene
    {
        public class Option
        {
            public string name;
            public bool enabled = true;
        }

        /// <summary>
        /// Every module shares this signature: it appends to issues and, when it repairs something,
        /// to modified.
        /// </summary>
        private delegate void Module(bool dryrun, List<Issue> issues, List<UnityEngine.Component> modified);

        /// <summary>
        /// Adding a check means adding an entry here; the key doubles as the option name.
        /// </summary>
        private readonly Dictionary<string, Module> m_modules = new Dictionary<string, Module>
        {
            { "Joint axes", CheckJointAxes },
            { "Joint bodies", CheckJointBodies },
        };

        /// <summary>Adds an enabled option for each module the list does not name yet.</summary>
        public void ResearchModules(ref List<Option> options)
        {
            // The ref lets a null list be replaced with the caller seeing the new one. Options
            // naming modules that no longer exist are kept.
            if (options == null)
                options = new List<Option>();
            foreach (var name in m_modules.Keys)
                if (!options.Exists(o => o.name == name))
                    options.Add(new Option { name = name });
        }

        public void Check(List<Option> options, bool dryrun, out List<Issue> issues, out List<UnityEngine.Component> modified)
        {
            issues = new List<Issue>();
            modified = new List<UnityEngine.Component>();
            foreach (var module in m_modules)
            {
                // A module without an option still runs, and every module runs when options is
                // null.
                var option = options?.Find(o => o.name == module.Key);
                if (option == null || option.enabled)
                    module.Value(dryrun, issues, modified);
            }
        }

        private static void CheckJointAxes(bool dryrun, List<Issue> issues, List<UnityEngine.Component> modified)
        {
            foreach (var joint in Object.FindObjectsOfType<XdeJoint>())
            {
                var unit = joint as XdeUnitJoint;
                var mapped = joint as XdeMappedJoint;
                // Only unit and mapped joints have an axis to check.
                if (unit == null && mapped == null)
                    continue;
                Vector3 axis = unit != null ? unit.axis : mapped.axis;
                // A small tolerance on the length is allowed. An axis of (0, 0, 2) has magnitude
                // 2, so it is reported and then normalized to (0, 0, 1).
                if (Mathf.Abs(axis.magnitude - 1f) < 1e-4f)
                    continue;
                issues.Add(new Issue(Issue.LEVEL.WARNING, joint, joint.name + " has a non unit axis vector", ": normalize the axis"));
                // A zero axis is reported but left alone, since it has no direction to normalize
                // to.
                if (dryrun || axis == Vector3.zero)
                    continue;
                if (unit != null)
                    unit.axis = axis.normalized;
                else
                    mapped.axis = axis.normalized;
                // Only joints that were actually changed are listed.
                modified.Add(joint);
            }
        }

        private static void CheckJointBodies(bool dryrun, List<Issue> issues, List<UnityEngine.Component> modified)
        {
            foreach (var joint in Object.FindObjectsOfType<XdeJoint>())
            {
                // This module only reports and never edits, even when dryrun is false. A missing
                // child body is checked first, so a joint with both bodies null is reported once.
                if (joint.childBody == null)
                    issues.Add(new Issue(Issue.LEVEL.ERROR, joint, joint.name + " has no rigid body to move", ": add an XdeRigidBody to " + joint.name));
                else if (joint.parentBody == joint.childBody)
                    issues.Add(new Issue(Issue.LEVEL.ERROR, joint, joint.name + " is jointed to its own body", ": choose another parent body"));
            }
        }
    }
}
