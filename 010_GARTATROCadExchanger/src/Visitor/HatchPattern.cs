namespace GARTATRO.CadExchanger.Visitor
{
    using System.Collections.Generic;
    using cadex;
    using UnityEngine;

    /// <summary>
    /// Определение одной линии штриховки
    /// </summary>
    public class HatchLine
    {
        /// <summary>
        /// In degrees. Spacing is in scene units.
        /// </summary>
        public float Angle { get; set; }           // Угол в градусах
        public float Spacing { get; set; }         // Расстояние между линиями
        
        public HatchLine(float p_angle, float p_spacing)
        {
            Angle = p_angle;
            Spacing = p_spacing;
        }
    }

    /// <summary>
    /// Определение шаблона штриховки (набор линий)
    /// </summary>
    public class HatchPatternDefinition
    {
        public List<HatchLine> Lines { get; set; }
        
        public HatchPatternDefinition()
        {
            Lines = new List<HatchLine>();
        }
    }

    /// <summary>
    /// Библиотека определённых шаблонов штриховки для CADExchanger
    /// </summary>
    public static class HatchPatternLibrary
    {
        /// <summary>
        /// In scene units, already scaled.
        /// </summary>
        private const float DEFAULT_SPACING = 0.0025f;

        /// <summary>
        /// Получить определение шаблона по типу паттерна CADExchanger (для всех типов используется шаблон по умолчанию)
        /// </summary>
        public static HatchPatternDefinition GetPattern(ModelData_DrawingHatch.PatternType p_patternType)
        {
            return CreateDefault();
        }

        /// <summary>
        /// По умолчанию - простая диагональная
        /// </summary>
        private static HatchPatternDefinition CreateDefault()
        {
            var pattern = new HatchPatternDefinition();
            pattern.Lines.Add(new HatchLine(45, DEFAULT_SPACING));
            return pattern;
        }

        /// <summary>
        /// Создать шаблон для PatternType_UserDefined
        /// </summary>
        public static HatchPatternDefinition CreateFromDefinitionLines(ModelData_DrawingHatch p_hatch)
        {
            var l_pattern = new HatchPatternDefinition();
            
            for (uint i = 0; i < p_hatch.NumberOfDefenitionLines(); i++)
            {
                ModelData_DrawingHatchDefinitionLine l_defLine = p_hatch.DefinitionLine(i);
                
                float angle = (float)l_defLine.Angle();
                
                var l_offset = l_defLine.Offset();
                // Spacing is the length of the definition line's offset vector divided by 1000. An
                // offset of (3, 4) gives 5 / 1000 = 0.005. Unlike other geometry, this does not
                // use the caller's scale factor.
                float l_spacing = Mathf.Sqrt(
                    (float)(l_offset.X() * l_offset.X() + l_offset.Y() * l_offset.Y())
                ) / 1000f; // Переводим в метры
                
                // Spacings under 0.0001 would produce huge numbers of lines, so the default
                // spacing is used instead.
                if (l_spacing < 0.0001f)
                {
                    l_spacing = DEFAULT_SPACING;
                }
                
                l_pattern.Lines.Add(new HatchLine(angle, l_spacing));
            }
            
            // Если не нашли линий -> дефолт
            if (l_pattern.Lines.Count == 0)
            {
                l_pattern.Lines.Add(new HatchLine(45, DEFAULT_SPACING));
            }
            
            return l_pattern;
        }
    }
}
