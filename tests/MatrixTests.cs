/*
 * Tests matrix routines by building matrix objects by hand in the stub heap: New writes rows and
 * columns at 8 and 12, the element count at 16 and a separately allocated double array at 20, and
 * the helpers read those offsets back. Each test calls a routine, then compares stored doubles or
 * pointers with values worked out by hand, and one test checks that copies outlive their released
 * sources.
 */
using System;
using System.Linq;
using Xunit;

public unsafe class MatrixTests
{
    static T* New<T>(int n, params double[] elements) where T : unmanaged
    {
        // 48 bytes cover every field used here, up to 36 for BandLUMatrix; the stub heap returns
        // zeroed blocks, so any field not set reads 0.
        T* m = (T*)Module1.@new(48);
        *At(m, 8) = *At(m, 12) = n;
        *At(m, 16) = elements.Length;
        *At(m, 20) = elements.Length > 0 ? (int)Module1.@new((uint)elements.Length * 8) : 0;
        for (int i = 0; i < elements.Length; i++)
            Store(m)[i] = elements[i];
        return m;
    }

    static double* Store(void* m) => (double*)*At(m, 20);

    static double[] Elements(void* m) => Enumerable.Range(0, *At(m, 16)).Select(i => Store(m)[i]).ToArray();

    static int* At(void* m, int offset) => (int*)((nint)m + offset);

    /// <summary>
    /// Builds a throwaway one-element matrix only to get a heap block holding value, and returns
    /// that block's address.
    /// </summary>
    static int Block(double value) => *At(New<Matrix>(0, value), 20);

    /// <summary>
    /// Reads element j of the row whose pointer is entry i of the pointer array at 24; the test
    /// calls it with row and column numbers starting at 1.
    /// </summary>
    static double Row(nricMatrix* m, int i, int j) => ((double*)((int*)*At(m, 24))[i])[j];

    [Fact]
    public void NricResizeKeepsOverlapAndRowPointers()
    {
        var m = New<nricMatrix>(0);
        Module1.NricMatrixResize(m, 2, 3);
        for (int i = 0; i < 6; i++)
            Store(m)[i] = i + 1;
        Module1.NricMatrixResizeKeep(m, 3, 2);
        // With rows 1,2,3 and 4,5,6 resized to 3 by 2, the kept corner gives row 1 column 2 = 2
        // and row 2 column 1 = 4, and the new third row reads 0.
        Assert.Equal(new[] { 2.0, 4, 0 }, new[] { Row(m, 1, 2), Row(m, 2, 1), Row(m, 3, 2) });
        Module1.NricMatrixResetSize(m, 1, 1);
        Assert.Equal(0.0, Row(m, 1, 1));
        Module1.NricMatrixResize(m, 0, 0);
        Assert.Equal(0, *At(m, 24));
    }

    [Fact]
    public void BandReductionsIgnoreCorners()
    {
        var b = New<BandMatrix>(3, -100, 1, -2, 3, 4, -5, 6, 7, -100);
        *At(b, 24) = *At(b, 28) = 1;
        // Three rows of width 3 leave corners at index 0 and 8; the band values 1,-2,3,4,-5,6,7
        // sum to 14, their squares to 140 and their absolute values to 28, with a largest of 7, so
        // the ±100 corners must change none of these results.
        Assert.Equal(14.0, Module1.BandMatrixSum(b));
        Store(b)[0] = 100;
        Assert.Equal(140.0, Module1.BandMatrixSumSquare(b));
        Store(b)[8] = 100;
        Assert.Equal(28.0, Module1.BandMatrixSumAbsoluteValue(b));
        Store(b)[0] = -100;
        Assert.Equal(7.0, Module1.BandMatrixMaximumAbsoluteValue(b));
        var s = New<SymmetricBandMatrix>(3, -50, 1, 2, -3, 4, 2);
        *At(s, 24) = 1;
        // Three rows of width 2 leave -50 in the corner at index 0; among 1,2,-3,4,2 the largest
        // absolute value is 4.
        Assert.Equal(4.0, Module1.SymmetricBandMatrixMaximumAbsoluteValue(s));
    }

    [Fact]
    public void BandAssignAndEquateMakeIndependentCopies()
    {
        var u = New<UpperBandMatrix>(2, 1, 2, 3, 0);
        var l = New<LowerBandMatrix>(2, 0, 4, 5, 6);
        *At(u, 28) = *At(l, 24) = 1;
        var t = New<LowerBandMatrix>(1, 9);
        // After assigning, changing the source's first element must leave the target's copy
        // 1,2,3,0 as it was.
        Module1.UpperBandMatrixAssign((UpperBandMatrix*)t, (GeneralMatrix*)u);
        Store(u)[0] = 7;
        Assert.Equal(new[] { 1.0, 2, 3, 0 }, Elements(t));
        Module1.LowerBandMatrixEquate(t, (GeneralMatrix*)l);
        Store(l)[1] = 7;
        // Equate must reshape the target to 2 rows, lower width 1 and upper width 0, and copy
        // values that a later change to l does not reach.
        Assert.Equal(new[] { 2, 1, 0 }, new[] { *At(t, 8), *At(t, 24), *At(t, 28) });
        Assert.Equal(new[] { 0.0, 4, 5, 6 }, Elements(t));
    }

    [Fact]
    public void EigenValuesAscendingWithUnitVectorsAndAUnchanged()
    {
        var a = New<SymmetricMatrix>(3, 2, 1, 2, 0, 1, 2);
        var d = New<DiagonalMatrix>(0);
        var v = New<Matrix>(0);
        Module1.EigenValues(a, d, v);
        double[] full = { 2, 1, 0, 1, 2, 1, 0, 1, 2 }, e = { 2 - Math.Sqrt(2), 2, 2 + Math.Sqrt(2) };
        Assert.Equal(new[] { 2.0, 1, 2, 0, 1, 2 }, Elements(a));
        for (int n = 0; n < 9; n++)
        {
            int i = n / 3, j = n % 3;
            double av = 0, vv = 0;
            for (int k = 0; k < 3; k++)
            {
                av += full[i * 3 + k] * Store(v)[k * 3 + j];
                vv += Store(v)[k * 3 + i] * Store(v)[k * 3 + j];
            }
            Assert.Equal(e[j], Store(d)[j], 12);
            Assert.Equal(Store(v)[n] * e[j], av, 12);
            Assert.Equal(i == j ? 1 : 0, vv, 12);
        }
    }

    [Fact]
    public void CopiesSurviveReleaseOfSource()
    {
        // Assign must copy all 8 bytes of s into t, with both halves of the long nonzero.
        long s = 0x100000003, t = 0;
        MatrixType.Assign((MatrixType*)&t, (MatrixType*)&s);
        Assert.Equal(s, t);
        var r = New<RowVector>(1, 1, 2);
        var c = New<CroutMatrix>(2, 5);
        var b = New<BandLUMatrix>(2, 6);
        *At(c, 24) = Block(7);
        *At(b, 24) = Block(8);
        *At(b, 32) = Block(9);
        *At(b, 36) = 1;
        var r2 = New<RowVector>(0);
        var c2 = New<CroutMatrix>(0);
        var b2 = New<BandLUMatrix>(0);
        RowVector.Assign(r2, r);
        CroutMatrix.Assign(c2, c);
        BandLUMatrix.Assign(b2, b);
        RowVector.Destruct(r);
        CroutMatrix.Destruct(c);
        BandLUMatrix.Destruct(b);
        // The stub heap hands freed blocks of the same rounded size back out zeroed, so these
        // allocations would wipe any storage a copy still shared with its released source.
        for (int i = 0; i < 9; i++)
            Module1.@new(16);
        Assert.Equal(new[] { 1.0, 2, 5, 6, 7, 8, 9, 0, 0, 0 }, new[] { Store(r2)[0], Store(r2)[1], Store(c2)[0], Store(b2)[0],
            *(double*)*At(c2, 24), *(double*)*At(b2, 24), *(double*)*At(b2, 32), *At(r, 20), *At(c, 24), *At(b, 32) });
    }

    [Fact]
    public void PowerAndAbsolute()
    {
        // Integer exponents: 2 to the -2 is 0.25, any base to 0 is 1, and -3 cubed keeps its sign
        // as -27.
        Assert.Equal(new[] { 0.25, 1, -27 }, new[] { Module1.pow(2, -2), Module1.pow(5, 0), Module1.pow(-3, 3) });
        Assert.Equal(1.5f, Module1.abs(-1.5f));
    }
}
