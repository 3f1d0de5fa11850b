/*
 * Counts visited drawing elements under fixed type names and reports how many fall into types the
 * caller marks as handled and how many do not. The constructor seeds a stats entry for each of
 * sixteen names, flagging it implemented when the caller's set holds that exact name. Each Apply
 * overload then bumps the entry for its own name through CountElement. GenerateReport splits the
 * non-zero entries into handled and ignored groups, lists each group by descending count, and
 * closes with totals and percentages. GetStats exposes the same dictionary the visitors update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
    /// <summary>
    /// Visitor qui comptabilise tous les types d'éléments de dessin trouvés.
    /// Génère un rapport avec statistiques par type.
    /// </summary>
    public class DrawingElementLogger : ModelData_DrawingElementVoidVisitor
    {
        /// <summary>
        /// One row of the tally: the name is the dictionary key, Count grows as elements are
        /// visited, and IsImplemented is fixed when the row is created and picks the Status label.
        /// </summary>
        public class ElementStats
        {
            public string TypeName { get; set; }
            public int Count { get; set; }
            public bool IsImplemented { get; set; }
            public string Status => IsImplemented ? "✅ TRAITÉ" : "❌ NON TRAITÉ";
        }

        private readonly Dictionary<string, ElementStats> m_elementStats;
        private readonly HashSet<string> m_implementedTypes;

        /// <summary>
        /// Keeps the caller's set by reference; IsImplemented is read from it once here, while the
        /// report's implemented-types line reads its Count again at report time.
        /// </summary>
        public DrawingElementLogger(HashSet<string> p_implementedTypes)
        {
            m_implementedTypes = p_implementedTypes;
            m_elementStats = new Dictionary<string, ElementStats>();
            
            // Initialiser tous les types connus
            InitializeAllTypes();
        }

        /// <summary>
        /// Initialise tous les types d'éléments de dessin CADEX.
        /// </summary>
        private void InitializeAllTypes()
        {
            // These sixteen names are the only keys CountElement will count, and the same strings
            // must appear in the caller's set for an entry to be flagged implemented.
            var allTypes = new[]
            {
                "DrawingAngularDimension",
                "DrawingArcLengthDimension",
                "DrawingBandContour",
                "DrawingCurveSet",
                "DrawingDatum",
                "DrawingDiametricDimension",
                "DrawingFeatureControlFrame",
                "DrawingHatch",
                "DrawingLeader",
                "DrawingLinearDimension",
                "DrawingPiecewiseContour",
                "DrawingPointSet",
                "DrawingRadialDimension",
                "DrawingSurfaceFinish",
                "DrawingTable",
                "DrawingText"
            };

            foreach (var type in allTypes)
            {
                // Indexer assignment rather than Add, so a repeated name in the list would replace
                // its entry instead of throwing.
                m_elementStats[type] = new ElementStats
                {
                    TypeName = type,
                    Count = 0,
                    IsImplemented = m_implementedTypes.Contains(type)
                };
            }
        }

        private void CountElement(string p_typeName)
        {
            // Names with no seeded entry are dropped instead of being added, so every count
            // belongs to one of the sixteen known types.
            if (m_elementStats.ContainsKey(p_typeName))
            {
                m_elementStats[p_typeName].Count++;
            }
        }

        // ============ VISITOR METHODS ============

        public override void Apply(ModelData_DrawingAngularDimension p_element)
            => CountElement("DrawingAngularDimension");

        public override void Apply(ModelData_DrawingArcLengthDimension p_element)
            => CountElement("DrawingArcLengthDimension");

        public override void Apply(ModelData_DrawingBandContour p_element)
            => CountElement("DrawingBandContour");

        public override void Apply(ModelData_DrawingCurveSet p_element)
            => CountElement("DrawingCurveSet");

        public override void Apply(ModelData_DrawingDatum p_element)
            => CountElement("DrawingDatum");

        public override void Apply(ModelData_DrawingDiametricDimension p_element)
            => CountElement("DrawingDiametricDimension");

        public override void Apply(ModelData_DrawingFeatureControlFrame p_element)
            => CountElement("DrawingFeatureControlFrame");

        public override void Apply(ModelData_DrawingHatch p_element)
            => CountElement("DrawingHatch");

        public override void Apply(ModelData_DrawingLeader p_element)
            => CountElement("DrawingLeader");

        public override void Apply(ModelData_DrawingLinearDimension p_element)
            => CountElement("DrawingLinearDimension");

        public override void Apply(ModelData_DrawingPiecewiseContour p_element)
            => CountElement("DrawingPiecewiseContour");

        public override void Apply(ModelData_DrawingPointSet p_element)
            => CountElement("DrawingPointSet");

        public override void Apply(ModelData_DrawingRadialDimension p_element)
            => CountElement("DrawingRadialDimension");

        public override void Apply(ModelData_DrawingSurfaceFinish p_element)
            => CountElement("DrawingSurfaceFinish");

        public override void Apply(ModelData_DrawingTable p_element)
            => CountElement("DrawingTable");

        public override void Apply(ModelData_DrawingText p_element)
            => CountElement("DrawingText");

        /// <summary>
        /// Génère un rapport formaté avec toutes les statistiques.
        /// </summary>
        public string GenerateReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("╔════════════════════════════════════════════════════════════════╗");
            sb.AppendLine("║         DRAWING ELEMENTS REPORT - GLOBAL SUMMARY              ║");
            sb.AppendLine("╚════════════════════════════════════════════════════════════════╝");
            sb.AppendLine();

            // Séparer les éléments traités des non traités
            var implementedElements = m_elementStats.Values
                .Where(s => s.IsImplemented && s.Count > 0)
                .ToList();
            
            // Entries with a zero count are left out of both groups, so a type that was never
            // visited appears in neither section of the report.
            var notImplementedElements = m_elementStats.Values
                .Where(s => !s.IsImplemented && s.Count > 0)
                .ToList();

            // Section: Éléments traités
            if (implementedElements.Count > 0)
            {
                sb.AppendLine("✅ ÉLÉMENTS TRAITÉS (Implémentation disponible):");
                sb.AppendLine("   " + new string('─', 58));
                
                // OrderByDescending is a stable sort, so ties keep dictionary enumeration order.
                foreach (var element in implementedElements.OrderByDescending(s => s.Count))
                {
                    // PadRight(35) and the ,5 alignment give fixed-width columns; a name longer
                    // than 35 characters is not cut and simply pushes the count to the right.
                    sb.AppendLine($"   • {element.TypeName.PadRight(35)} : {element.Count,5} élément(s)");
                }
                sb.AppendLine();
            }

            // Section: Éléments non traités
            if (notImplementedElements.Count > 0)
            {
                sb.AppendLine("❌ ÉLÉMENTS NON TRAITÉS (Implémentation manquante):");
                sb.AppendLine("   " + new string('─', 58));
                
                foreach (var element in notImplementedElements.OrderByDescending(s => s.Count))
                {
                    sb.AppendLine($"   • {element.TypeName.PadRight(35)} : {element.Count,5} élément(s) IGNORÉ(S)");
                }
                sb.AppendLine();
            }

            // Statistiques globales
            int totalFound = m_elementStats.Values.Sum(s => s.Count);
            // Processed plus ignored always equals totalFound, because every counted entry is
            // either flagged or not, and zero-count entries add nothing.
            int totalProcessed = implementedElements.Sum(s => s.Count);
            int totalIgnored = notImplementedElements.Sum(s => s.Count);

            sb.AppendLine("📊 STATISTIQUES GLOBALES:");
            sb.AppendLine("   " + new string('═', 58));
            sb.AppendLine($"   • Total éléments trouvés          : {totalFound,5}");
            // Guarding on totalFound avoids dividing by zero and prints 0.0 when nothing was
            // visited; with 8 found and 6 processed the share is 6 * 100.0 / 8 = 75.0.
            sb.AppendLine($"   • Éléments traités                : {totalProcessed,5} ({(totalFound > 0 ? totalProcessed * 100.0 / totalFound : 0.0),5:F1}%)");
            sb.AppendLine($"   • Éléments ignorés                : {totalIgnored,5} ({(totalFound > 0 ? totalIgnored * 100.0 / totalFound : 0.0),5:F1}%)");
            // The fixed 16 is the size of the seeded name list; with 4 names in the caller's set
            // the line reads 4/16 and 25.0.
            sb.AppendLine($"   • Types implémentés               : {m_implementedTypes.Count,5}/16 ({m_implementedTypes.Count * 100.0 / 16,5:F1}%)");
            sb.AppendLine("   " + new string('═', 58));

            return sb.ToString();
        }

        /// <summary>
        /// Retourne les statistiques sous forme de dictionnaire.
        /// </summary>
        public Dictionary<string, ElementStats> GetStats() => m_elementStats;
    }
}
