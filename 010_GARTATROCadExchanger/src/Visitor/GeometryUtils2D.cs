/*
 * Provides 2D polygon helpers used for hatching. They sample contour curves into point polygons,
 * test points against polygons by counting edge crossings, and intersect two segments.
 * ClipLineByPolygon keeps the pieces of a line inside a polygon, and SubtractPolygonFromSegments
 * removes the pieces that fall inside a hole. Both collect endpoints and edge crossings, sort them
 * along the line, and keep the pieces between neighbours whose midpoint passes the inside or
 * outside test.
 */
namespace GARTATRO.CadExchanger.Visitor
{
    using System.Collections.Generic;
    using cadex;
    using UnityEngine;

    /// <summary>
    /// Утилиты для 2D геометрических вычислений
    /// </summary>
    public static class GeometryUtils2D
    {
        /// <summary>
        /// One tolerance is used for dropping duplicate points, detecting parallel directions and
        /// widening the 0..1 parameter ranges.
        /// </summary>
        private const float EPSILON = 0.000001f;

        /// <summary>
        /// Извлечь замкнутый полигон из контура
        /// </summary>
        public static Vector2[] ExtractContourPolygon(ModelData_DrawingPiecewiseContour p_contour, float p_scaleFactor)
        {
            // Up to 11 points are taken per curve. Junctions shared by consecutive curves collapse
            // into one point, because each sample is compared only with the previous point. A
            // closed contour whose last sample meets the first therefore keeps both.
            var l_points = new List<Vector2>();

            for (uint i = 0; i < p_contour.NumberOfCurves(); i++)
            {
                ModelData_Curve2d l_curve = p_contour.Curve(i);
                SampleCurve2D(l_curve, l_points, p_scaleFactor);
            }

            return l_points.ToArray();
        }

        /// <summary>
        /// Семплирование кривой в набор точек
        /// </summary>
        private static void SampleCurve2D(ModelData_Curve2d p_curve, List<Vector2> p_points, float p_scaleFactor)
        {
            double l_uMin = p_curve.UMin();
            double l_uMax = p_curve.UMax();
            
            // Семплируем 10 точек
            int l_samples = 10;
            double l_uStep = (l_uMax - l_uMin) / l_samples;
            
            for (int i = 0; i <= l_samples; i++)
            {
                // Computing u from i instead of adding the step repeatedly makes the last sample
                // land on uMax. Example: range [0, 1] gives 0, 0.1, …, 1.0. If uMin equals uMax,
                // every sample is the same point and only one is kept.
                double l_u = l_uMin + i * l_uStep;
                ModelData_Point2d l_point = p_curve.Value(l_u);
                
                Vector2 l_vector = new Vector2(
                    (float)l_point.X() * p_scaleFactor,
                    (float)l_point.Y() * p_scaleFactor
                );
                
                // Добавляем точку если она отличается от последней
                if (p_points.Count == 0 || 
                    Vector2.Distance(l_vector, p_points[p_points.Count - 1]) > EPSILON)
                {
                    p_points.Add(l_vector);
                }
            }
        }

        /// <summary>
        /// Вычислить ограничивающий прямоугольник полигона
        /// </summary>
        public static Rect CalculateBoundingBox(Vector2[] p_polygon)
        {
            // Example: points (1,2) and (4,-1) give Rect(x 1, y -1, width 3, height 3). Null or
            // empty input gives a zero rectangle.
            if (p_polygon == null || p_polygon.Length == 0)
                return new Rect(0, 0, 0, 0);

            float l_minX = float.MaxValue, l_minY = float.MaxValue;
            float l_maxX = float.MinValue, l_maxY = float.MinValue;

            foreach (Vector2 v in p_polygon)
            {
                if (v.x < l_minX) l_minX = v.x;
                if (v.x > l_maxX) l_maxX = v.x;
                if (v.y < l_minY) l_minY = v.y;
                if (v.y > l_maxY) l_maxY = v.y;
            }

            return new Rect(l_minX, l_minY, l_maxX - l_minX, l_maxY - l_minY);
        }

        /// <summary>
        /// Проверить находится ли точка внутри полигона (алгоритм трассировки луча)
        /// </summary>
        public static bool IsPointInPolygon(Vector2 p_point, Vector2[] p_polygon)
        {
            if (p_polygon == null || p_polygon.Length < 3)
                return false;

            int l_intersections = 0;

            for (int i = 0; i < p_polygon.Length; i++)
            {
                Vector2 p1 = p_polygon[i];
                Vector2 p2 = p_polygon[(i + 1) % p_polygon.Length];

                // Counts edges that straddle the point's y and cross a horizontal ray to its
                // right. The straddle test also guarantees p1.y differs from p2.y before the
                // division. Example: square (0,0),(2,0),(2,2),(0,2) and point (1,1) give one
                // crossing, at x=2, so the point is inside.
                if (((p1.y > p_point.y) != (p2.y > p_point.y)) &&
                    (p_point.x < p1.x + (p_point.y - p1.y) / (p2.y - p1.y) * (p2.x - p1.x)))
                {
                    l_intersections++;
                }
            }

            return (l_intersections % 2) == 1;
        }

        /// <summary>
        /// Вычислить пересечение линии с отрезком
        /// </summary>
        public static bool LineSegmentIntersection(Vector2 p_lineStart, Vector2 p_lineEnd, 
                                                    Vector2 p_segStart, Vector2 p_segEnd, 
                                                    out Vector2 p_intersection)
        {
            Vector2 l_lineDir = p_lineEnd - p_lineStart;
            Vector2 l_segDir = p_segEnd - p_segStart;

            // The 2D cross product of the two directions. Near zero means parallel or collinear,
            // so overlapping collinear edges report no intersection.
            float l_cross = l_lineDir.x * l_segDir.y - l_lineDir.y * l_segDir.x;

            if (Mathf.Abs(l_cross) < EPSILON)
            {
                p_intersection = Vector2.zero;
                return false; // Паралельно
            }

            Vector2 l_diff = p_segStart - p_lineStart;
            // t is the position along the first segment and u the position along the second. Both
            // must lie in 0..1, so the line is treated as a finite segment too. Example:
            // (0,0)-(2,0) against (1,-1)-(1,1) gives cross 4, t 0.5 and u 0.5, so the intersection
            // is (1,0).
            float t = (l_diff.x * l_segDir.y - l_diff.y * l_segDir.x) / l_cross;
            float u = (l_diff.x * l_lineDir.y - l_diff.y * l_lineDir.x) / l_cross;

            if (t >= -EPSILON && t <= 1 + EPSILON && u >= -EPSILON && u <= 1 + EPSILON)
            {
                p_intersection = p_lineStart + t * l_lineDir;
                return true;
            }

            p_intersection = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Обрезать линию границами полигона
        /// Возвращает список отсегментированных линий (сегментов внутри полигона)
        /// </summary>
        public static List<(Vector2, Vector2)> ClipLineByPolygon(Vector2 p_lineStart, Vector2 p_lineEnd, Vector2[] p_polygon)
        {
            if (p_polygon == null || p_polygon.Length < 3)
                return new List<(Vector2, Vector2)>();

            var l_intersections = new List<Vector2>();
            bool l_startInside = IsPointInPolygon(p_lineStart, p_polygon);
            bool l_endInside = IsPointInPolygon(p_lineEnd, p_polygon);

            // Добавляем концы линии если они внутри полигона
            if (l_startInside) l_intersections.Add(p_lineStart);
            if (l_endInside) l_intersections.Add(p_lineEnd);

            // Находим все пересечения с рёбрами полигона
            for (int i = 0; i < p_polygon.Length; i++)
            {
                Vector2 p1 = p_polygon[i];
                Vector2 p2 = p_polygon[(i + 1) % p_polygon.Length];

                if (LineSegmentIntersection(p_lineStart, p_lineEnd, p1, p2, out Vector2 l_intersection))
                {
                    // Добавляем без дубликатов
                    bool l_isDuplicate = false;
                    foreach (Vector2 existing in l_intersections)
                    {
                        if (Vector2.Distance(existing, l_intersection) < EPSILON)
                        {
                            l_isDuplicate = true;
                            break;
                        }
                    }

                    if (!l_isDuplicate)
                    {
                        l_intersections.Add(l_intersection);
                    }
                }
            }

            // With fewer than two points there is no piece to keep, for example when the line lies
            // wholly outside or only touches one vertex.
            if (l_intersections.Count < 2)
                return new List<(Vector2, Vector2)>();

            // Сортируем пересечения по расстоянию от начала линии
            Vector2 l_lineDir = (p_lineEnd - p_lineStart).normalized;
            // Points are ordered by their projection onto the line direction, so neighbours in the
            // list bound consecutive pieces.
            l_intersections.Sort((a, b) =>
            {
                float distA = Vector2.Dot(a - p_lineStart, l_lineDir);
                float distB = Vector2.Dot(b - p_lineStart, l_lineDir);
                return distA.CompareTo(distB);
            });

            // Создаём сегменты между пересечениями
            var l_segments = new List<(Vector2, Vector2)>();
            for (int i = 0; i < l_intersections.Count - 1; i++)
            {
                Vector2 segStart = l_intersections[i];
                Vector2 segEnd = l_intersections[i + 1];
                
                // Пропускаем слишком маленькие сегменты
                if (Vector2.Distance(segStart, segEnd) > EPSILON &&
                    IsPointInPolygon((segStart + segEnd) * 0.5f, p_polygon))
                {
                    l_segments.Add((segStart, segEnd));
                }
            }

            return l_segments;
        }

        /// <summary>
        /// Удалить области внутри полигона из сегментов
        /// </summary>
        public static List<(Vector2, Vector2)> SubtractPolygonFromSegments(
            List<(Vector2, Vector2)> p_segments, Vector2[] p_holePolygon)
        {
            if (p_holePolygon == null || p_holePolygon.Length < 3 || p_segments == null || p_segments.Count == 0)
                return p_segments;

            var l_result = new List<(Vector2, Vector2)>();

            foreach ((Vector2 l_start, Vector2 l_end) in p_segments)
            {
                var l_intersections = new List<Vector2>();
                bool l_startInHole = IsPointInPolygon(l_start, p_holePolygon);
                bool l_endInHole = IsPointInPolygon(l_end, p_holePolygon);

                // Добавляем концы, лежащие вне "дыры"
                if (!l_startInHole) l_intersections.Add(l_start);
                if (!l_endInHole) l_intersections.Add(l_end);

                // Находим пересечения с границей "дыры"
                for (int i = 0; i < p_holePolygon.Length; i++)
                {
                    Vector2 p1 = p_holePolygon[i];
                    Vector2 p2 = p_holePolygon[(i + 1) % p_holePolygon.Length];

                    if (LineSegmentIntersection(l_start, l_end, p1, p2, out Vector2 l_intersection))
                    {
                        bool l_isDuplicate = false;
                        foreach (Vector2 existing in l_intersections)
                        {
                            if (Vector2.Distance(existing, l_intersection) < EPSILON)
                            {
                                l_isDuplicate = true;
                                break;
                            }
                        }

                        if (!l_isDuplicate)
                        {
                            l_intersections.Add(l_intersection);
                        }
                    }
                }

                if (l_intersections.Count < 2)
                {
                    // Если нет пересечений, проверяем находится ли весь сегмент в "дыре"
                    if (!l_startInHole && !l_endInHole)
                    {
                        l_result.Add((l_start, l_end));
                    }
                    continue;
                }

                // Сортируем пересечения
                Vector2 l_lineDir = (l_end - l_start).normalized;
                l_intersections.Sort((a, b) =>
                {
                    float da = Vector2.Dot(a - l_start, l_lineDir);
                    float db = Vector2.Dot(b - l_start, l_lineDir);
                    return da.CompareTo(db);
                });

                // Создаём сегменты которые НЕ в "дыре"
                for (int i = 0; i < l_intersections.Count - 1; i++)
                {
                    Vector2 segStart = l_intersections[i];
                    Vector2 segEnd = l_intersections[i + 1];

                    // Проверяем что середина сегмента не в "дыре"
                    Vector2 l_mid = (segStart + segEnd) * 0.5f;
                    if (!IsPointInPolygon(l_mid, p_holePolygon))
                    {
                        if (Vector2.Distance(segStart, segEnd) > EPSILON)
                        {
                            l_result.Add((segStart, segEnd));
                        }
                    }
                }
            }

            return l_result;
        }
    }
}
