/*
 * A mutable 3x3 value type over any T, stored as nine public fields named by row, then column. The
 * indexer, the rows property and the columns property are three views of the same fields, so a
 * write through one is seen by the others. As a struct, it copies all nine values when assigned or
 * returned. MathUtility takes it by in, which passes a reference, and builds results with new(),
 * which starts every entry at default(T).
 */
using System;

namespace Valvalix.HardwareAPI.Runtime.Mathematics
{
    /// <summary>
    /// T is unconstrained here; the arithmetic lives in MathUtility for Matrix3x3&lt;double&gt;,
    /// and only its Transpose adds constraints on T.
    /// </summary>
    public struct Matrix3x3<T>
    {
        /// <summary>
        /// Field mRC holds row R, column C, zero-based, so m12 is row 1, column 2.
        /// </summary>
        public T m00, m01, m02;
        public T m10, m11, m12;
        public T m20, m21, m22;
        /// <summary>
        /// Row first, then column, each from 0 to 2; any other index throws
        /// IndexOutOfRangeException, including a bad column in a good row.
        /// </summary>
        public T this[int row, int column]
        {
            get => row switch
            {
                0 => column switch
                {
                    0 => this.m00,
                    1 => this.m01,
                    2 => this.m02,
                    _ => throw new IndexOutOfRangeException(),
                },
                1 => column switch
                {
                    0 => this.m10,
                    1 => this.m11,
                    2 => this.m12,
                    _ => throw new IndexOutOfRangeException(),
                },
                2 => column switch
                {
                    0 => this.m20,
                    1 => this.m21,
                    2 => this.m22,
                    _ => throw new IndexOutOfRangeException(),
                },
                _ => throw new IndexOutOfRangeException(),
            };
            // The outer break after each inner switch is required, because C# does not let a case
            // fall through to the next.
            set
            {
                switch (row)
                {
                    case 0:
                        switch (column)
                        {
                            case 0: this.m00 = value; break;
                            case 1: this.m01 = value; break;
                            case 2: this.m02 = value; break;
                            default: throw new IndexOutOfRangeException();
                        }
                        break;
                    case 1:
                        switch (column)
                        {
                            case 0: this.m10 = value; break;
                            case 1: this.m11 = value; break;
                            case 2: this.m12 = value; break;
                            default: throw new IndexOutOfRangeException();
                        }
                        break;
                    case 2:
                        switch (column)
                        {
                            case 0: this.m20 = value; break;
                            case 1: this.m21 = value; break;
                            case 2: this.m22 = value; break;
                            default: throw new IndexOutOfRangeException();
                        }
                        break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// Tuple i is row i, so setting ((1,2,3),(4,5,6),(7,8,9)) gives m01 = 2 and m10 = 4.
        /// </summary>
        public ((T, T, T), (T, T, T), (T, T, T)) rows
        {
            get => ((m00, m01, m02), (m10, m11, m12), (m20, m21, m22));
            set
            {
                var rows = value;
                var row0 = rows.Item1;
                var row1 = rows.Item2;
                var row2 = rows.Item3;
                m00 = row0.Item1;
                m01 = row0.Item2;
                m02 = row0.Item3;
                m10 = row1.Item1;
                m11 = row1.Item2;
                m12 = row1.Item3;
                m20 = row2.Item1;
                m21 = row2.Item2;
                m22 = row2.Item3;
            }
        }
        /// <summary>
        /// Tuple i is column i, so setting the same tuple here gives the transpose, with m10 = 2
        /// and m01 = 4.
        /// </summary>
        public ((T, T, T), (T, T, T), (T, T, T)) columns
        {
            get => ((m00, m10, m20), (m01, m11, m21), (m02, m12, m22));
            set
            {
                var columns = value;
                var column0 = columns.Item1;
                var column1 = columns.Item2;
                var column2 = columns.Item3;
                m00 = column0.Item1;
                m10 = column0.Item2;
                m20 = column0.Item3;
                m01 = column1.Item1;
                m11 = column1.Item2;
                m21 = column1.Item3;
                m02 = column2.Item1;
                m12 = column2.Item2;
                m22 = column2.Item3;
            }
        }
    }
}
