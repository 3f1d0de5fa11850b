/*
 * Stores a sparse matrix in compressed sparse row form and supplies the operations the geodesic
 * solvers use: matrix-vector product, diagonal extraction, scaling, assembly from coordinate
 * triplets and diagonal addition. Row r's entries are ColIndices and Values over the half-open
 * range RowOffsets[r] to RowOffsets[r + 1]. Scale and AddDiagonal return new matrices and write no
 * existing matrix's arrays.
 */
using System;
using System.Collections.Generic;

namespace EvteTix.Geodesics
{
    /// <summary>
    /// Compressed sparse row matrix for geodesic Poisson solvers (no general sparse library dependency).
    /// </summary>
    public sealed class SparseMatrixCsr
    {
        public int RowCount { get; }
        public int ColCount { get; }

        public int[] RowOffsets { get; }
        public int[] ColIndices { get; }
        public double[] Values { get; }

        public SparseMatrixCsr(
            int p_rowCount,
            int p_colCount,
            int[] p_rowOffsets,
            int[] p_colIndices,
            double[] p_values)
        {
            // Validation covers only array lengths; the caller supplies non-decreasing offsets and
            // columns below ColCount.
            if (p_rowOffsets.Length != p_rowCount + 1)
            {
                throw new ArgumentException("RowOffsets length must be RowCount + 1.", nameof(p_rowOffsets));
            }

            if (p_colIndices.Length != p_values.Length)
            {
                throw new ArgumentException("ColIndices and Values must have the same length.", nameof(p_values));
            }

            RowCount = p_rowCount;
            ColCount = p_colCount;
            RowOffsets = p_rowOffsets;
            ColIndices = p_colIndices;
            Values = p_values;
        }

        /// <summary>
        /// Computes y = A * x (y must be length RowCount).
        /// </summary>
        public void Multiply(ReadOnlySpan<double> p_x, Span<double> p_y)
        {
            // p_x is read at column indices, so it needs ColCount entries; p_y gets one value per
            // row and must not overlap p_x.
            for (int row = 0; row < RowCount; row++)
            {
                double sum = 0.0;
                int start = RowOffsets[row];
                int end = RowOffsets[row + 1];

                for (int idx = start; idx < end; idx++)
                {
                    sum += Values[idx] * p_x[ColIndices[idx]];
                }

                p_y[row] = sum;
            }
        }

        /// <summary>
        /// Takes the first entry whose column equals its row, and a row with no such entry reports
        /// 0.
        /// </summary>
        public double[] Diagonal()
        {
            var diag = new double[RowCount];

            for (int row = 0; row < RowCount; row++)
            {
                int start = RowOffsets[row];
                int end = RowOffsets[row + 1];

                for (int idx = start; idx < end; idx++)
                {
                    if (ColIndices[idx] == row)
                    {
                        diag[row] = Values[idx];
                        break;
                    }
                }
            }

            return diag;
        }

        /// <summary>
        /// Only Values is copied; RowOffsets and ColIndices are the same arrays as in this matrix,
        /// so the two share structure.
        /// </summary>
        public SparseMatrixCsr Scale(double p_scalar)
        {
            var scaled = new double[Values.Length];

            for (int i = 0; i < scaled.Length; i++)
            {
                scaled[i] = Values[i] * p_scalar;
            }

            return new SparseMatrixCsr(RowCount, ColCount, RowOffsets, ColIndices, scaled);
        }

        public static SparseMatrixCsr FromTriplets(
            int p_rowCount,
            int p_colCount,
            List<(int Row, int Col, double Value)> p_triplets)
        {
            // Each row's dictionary is created on first use, so rows without triplets stay null
            // and end up empty.
            var rowMaps = new Dictionary<int, double>?[p_rowCount];

            foreach (var triplet in p_triplets)
            {
                var dict = rowMaps[triplet.Row] ??= new Dictionary<int, double>();

                // Duplicate (row, col) pairs are summed, so (0,1,2) and (0,1,3) become a single
                // entry 5; entries that sum to zero are still stored.
                if (dict.TryGetValue(triplet.Col, out double existing))
                {
                    dict[triplet.Col] = existing + triplet.Value;
                }
                else
                {
                    dict[triplet.Col] = triplet.Value;
                }
            }

            var rowOffsets = new int[p_rowCount + 1];

            for (int row = 0; row < p_rowCount; row++)
            {
                rowOffsets[row + 1] = rowOffsets[row] + (rowMaps[row]?.Count ?? 0);
            }

            int nnz = rowOffsets[p_rowCount];
            var colIndices = new int[nnz];
            var values = new double[nnz];

            for (int row = 0; row < p_rowCount; row++)
            {
                var map = rowMaps[row];

                if (map == null)
                {
                    continue;
                }

                // Columns are written in ascending order within each row.
                var sortedCols = new List<int>(map.Keys);
                sortedCols.Sort();

                int dest = rowOffsets[row];

                foreach (int col in sortedCols)
                {
                    colIndices[dest] = col;
                    values[dest] = map[col];
                    dest++;
                }
            }

            return new SparseMatrixCsr(p_rowCount, p_colCount, rowOffsets, colIndices, values);
        }

        /// <summary>
        /// Returns A + diag(d) in two passes, first sizing each row and then copying entries while
        /// adding d on the diagonal.
        /// </summary>
        public static SparseMatrixCsr AddDiagonal(SparseMatrixCsr p_a, ReadOnlySpan<double> p_diagonalToAdd)
        {
            if (p_diagonalToAdd.Length != p_a.RowCount)
            {
                throw new ArgumentException("Diagonal length must equal RowCount.", nameof(p_diagonalToAdd));
            }

            int rowCount = p_a.RowCount;
            var rowOffsets = new int[rowCount + 1];
            var hadDiag = new bool[rowCount];

            for (int row = 0; row < rowCount; row++)
            {
                int start = p_a.RowOffsets[row];
                int end = p_a.RowOffsets[row + 1];
                bool existing = false;

                for (int idx = start; idx < end; idx++)
                {
                    if (p_a.ColIndices[idx] == row)
                    {
                        existing = true;
                        break;
                    }
                }

                hadDiag[row] = existing;
                // A row gains one slot only when it lacks a diagonal and the added value is
                // nonzero.
                int extra = existing || p_diagonalToAdd[row] == 0.0 ? 0 : 1;
                rowOffsets[row + 1] = rowOffsets[row] + (end - start) + extra;
            }

            int nnz = rowOffsets[rowCount];
            var colIndices = new int[nnz];
            var values = new double[nnz];

            for (int row = 0; row < rowCount; row++)
            {
                int start = p_a.RowOffsets[row];
                int end = p_a.RowOffsets[row + 1];
                int dest = rowOffsets[row];

                for (int idx = start; idx < end; idx++)
                {
                    int col = p_a.ColIndices[idx];
                    double val = p_a.Values[idx];

                    if (col == row)
                    {
                        // An existing diagonal gets the value added in place, so 4 + 0.5 becomes
                        // 4.5 and the row keeps its length.
                        val += p_diagonalToAdd[row];
                    }

                    colIndices[dest] = col;
                    values[dest] = val;
                    dest++;
                }

                // The new diagonal is written after the row's copied entries.
                if (!hadDiag[row] && p_diagonalToAdd[row] != 0.0)
                {
                    colIndices[dest] = row;
                    values[dest] = p_diagonalToAdd[row];
                }
            }

            return new SparseMatrixCsr(rowCount, p_a.ColCount, rowOffsets, colIndices, values);
        }
    }
}
