/*
 * Exercises the STL library's reader and measurer by writing STL files into a per-test temporary
 * folder and checking the error codes and measurements that come back. Box builds the twelve
 * triangles of a known box, and WriteAscii and WriteBinary turn any facet list into a text or
 * binary STL file there. Tests then read or measure those files, sometimes after editing the text
 * or swapping the current culture, and AssertBox compares the results with the box's lengths and
 * volume. Dispose removes the folder and everything written into it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace StlVolumeCalc.Tests
{
    /// <summary>
    /// One test for each job of the library, run on STL files written to a temporary folder.
    /// </summary>
    public class StlVolumeCalcTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so every test gets its own empty folder
        /// and fixed file names cannot collide between tests.
        /// </summary>
        private readonly string Folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The recursive delete also removes the files the writers left inside.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// A closed box from (1,2,3) to (3,5,7), wound outward: lengths 2, 3 and 4, volume 24.
        /// </summary>
        private static List<Facet> Box()
        {
            // Corner i lies at x = 1 + 2 * bit 0, y = 2 + 3 * bit 1, z = 3 + 4 * bit 2; three corners a facet.
            const string Corners = "023031457476015054273267046062137175";
            List<Facet> FacetList = new List<Facet>();
            for (int ii = 0; ii < Corners.Length; ii += 3)
            {
                Vector[] P = new Vector[3];
                for (int jj = 0; jj < 3; jj++)
                {
                    // Subtracting '0' turns each digit character into a corner number from 0 to 7.
                    int Corner = Corners[ii + jj] - '0';
                    // Shift binds tighter than &, so each term takes one bit: corner 6 (binary
                    // 110) gives x = 1, y = 2 + 3 = 5, z = 3 + 4 = 7.
                    P[jj] = new Vector(1 + 2 * (Corner & 1), 2 + 3 * (Corner >> 1 & 1), 3 + 4 * (Corner >> 2 & 1));
                }
                // The normal is left at zero; the reader must take orientation from the vertex
                // order.
                FacetList.Add(new Facet(0, 0, 0, P[0].a, P[0].b, P[0].c, P[1].a, P[1].b, P[1].c, P[2].a, P[2].b, P[2].c));
            }
            return FacetList;
        }

        /// <summary>
        /// Vertices are formatted with the current culture, and callers write the file before
        /// changing it. A second call overwrites the same ascii.stl.
        /// </summary>
        private string WriteAscii(List<Facet> FacetList)
        {
            StringBuilder Text = new StringBuilder("solid part\r\n");
            foreach (Facet f in FacetList)
            {
                Text.Append("  facet normal 0 0 0\r\n    outer loop\r\n");
                foreach (Vector P in new[] { f.P1, f.P2, f.P3 })
                {
                    Text.Append($"      vertex {P.a} {P.b} {P.c}\r\n");
                }
                Text.Append("    endloop\r\n  endfacet\r\n");
            }
            Text.Append("endsolid part\r\n");
            string Filename = Path.Combine(Folder, "ascii.stl");
            File.WriteAllText(Filename, Text.ToString());
            return Filename;
        }

        /// <summary>
        /// The count is passed separately so the header can claim more facets than the list holds.
        /// Each facet takes 50 bytes: twelve little-endian floats for the normal and three
        /// vertices, then a two-byte attribute.
        /// </summary>
        private string WriteBinary(List<Facet> FacetList, int NumberOfFacets)
        {
            string Filename = Path.Combine(Folder, "binary.stl");
            using (BinaryWriter BW = new BinaryWriter(File.Create(Filename)))
            {
                // The 80-byte header is all zeros, so it holds no text an ASCII reader could
                // match.
                BW.Write(new byte[80]);
                BW.Write(NumberOfFacets);
                foreach (Facet f in FacetList)
                {
                    foreach (Vector P in new[] { f.Normal, f.P1, f.P2, f.P3 })
                    {
                        BW.Write(P.a);
                        BW.Write(P.b);
                        BW.Write(P.c);
                    }
                    BW.Write((short)0);
                }
            }
            return Filename;
        }

        /// <summary>
        /// Values must agree to four decimal places; a Sign of -1 expects the negative volume of
        /// inward winding.
        /// </summary>
        private static void AssertBox(float XLength, float YLength, float ZLength, float Volume, float Sign = 1)
        {
            Assert.Equal(2, XLength, 4);
            Assert.Equal(3, YLength, 4);
            Assert.Equal(4, ZLength, 4);
            Assert.Equal(Sign * 24, Volume, 4);
        }

        /// <summary>
        /// The first case leaves the text unchanged, the second switches to bare line feeds, and
        /// the third writes "3.0" for every 3 under a comma-decimal culture. Every case upper-cases
        /// the keywords.
        /// </summary>
        [Theory]
        [InlineData("\r\n", "\r\n", "")]
        [InlineData("\r\n", "\n", "")]
        // Turkish has a decimal comma and lower-cases "I" to a dotless i.
        [InlineData("3", "3.0", "tr-TR")]
        public void CalcMeasuresAsciiFile(string Text, string Replacement, string Culture)
        {
            string Filename = WriteAscii(Box());
            File.WriteAllText(Filename, File.ReadAllText(Filename).Replace(Text, Replacement).ToUpperInvariant());
            CultureInfo Current = CultureInfo.CurrentCulture;
            // An empty name selects the invariant culture.
            CultureInfo.CurrentCulture = new CultureInfo(Culture);
            try
            {
                float X = 0, Y = 0, Z = 0, V = 0;
                Assert.Equal(ErrorCode.ok, new StlVolumeCalc().Calc(Filename, ref X, ref Y, ref Z, ref V));
                AssertBox(X, Y, Z, V);
            }
            finally
            {
                // Restoring in finally keeps the changed culture from leaking into later tests on
                // the same thread.
                CultureInfo.CurrentCulture = Current;
            }
        }

        [Fact]
        public void CalcFallsBackToBinaryFile()
        {
            float X = 0, Y = 0, Z = 0, V = 0;
            Assert.Equal(ErrorCode.ok, new StlVolumeCalc().Calc(WriteBinary(Box(), 12), ref X, ref Y, ref Z, ref V));
            AssertBox(X, Y, Z, V);
        }

        [Theory]
        [InlineData("    outer loop\r\n", "", ErrorCode.errorMissingFacetNormalToken)]
        [InlineData("    endloop\r\n", "", ErrorCode.errorMissingEndLoopToken)]
        [InlineData("  endfacet\r\n", "", ErrorCode.errorMissingEndFacetToken)]
        [InlineData("vertex 1 0 0", "vertex 1 x 0", ErrorCode.errorNormalToken)]
        [InlineData("\r\n    endloop\r\n  endfacet\r\nendsolid part\r\n", "", ErrorCode.errorUnableParseAsciiFile)]
        public void ReadStlAsciiFileReportsMalformedFile(string Line, string Replacement, ErrorCode Expected)
        {
            // One triangle with normal (0,0,1) and vertices (0,0,0), (1,0,0), (0,1,0).
            string Filename = WriteAscii(new List<Facet> { new Facet(0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0) });
            // Each case drops a line or breaks a number. The last case cuts off everything after
            // the third vertex, so the file ends mid-facet.
            File.WriteAllText(Filename, File.ReadAllText(Filename).Replace(Line, Replacement));
            List<Facet> FacetList = new List<Facet>();
            Assert.Equal(Expected, new StlVolumeCalc().ReadStlAsciiFile(Filename, ref FacetList));
        }

        [Fact]
        public void ReadStlBinFileReportsShortFacetList()
        {
            List<Facet> FacetList = new List<Facet>();
            // The header claims 13 facets but only 12 follow; the reader keeps the 12 it could
            // read.
            Assert.Equal(ErrorCode.errorShortFacetList, new StlVolumeCalc().ReadStlBinFile(WriteBinary(Box(), 13), ref FacetList));
            Assert.Equal(12, FacetList.Count);
        }

        [Fact]
        public void ReadStlBinFileReadsFileThatAnotherReaderHolds()
        {
            string Filename = WriteBinary(Box(), 12);
            List<Facet> FacetList = new List<Facet>();
            // The open handle checks that the reader opens the file with sharing that allows other
            // readers.
            using (File.OpenRead(Filename))
            {
                Assert.Equal(ErrorCode.ok, new StlVolumeCalc().ReadStlBinFile(Filename, ref FacetList));
            }
            Assert.Equal(12, FacetList.Count);
        }

        [Fact]
        public void CalculateAttributesVolumeFollowsWinding()
        {
            List<Facet> FacetList = Box();
            float X = 0, Y = 0, Z = 0, V = 0;
            Assert.Equal(ErrorCode.ok, new StlVolumeCalc().CalculateAttributes(FacetList, ref X, ref Y, ref Z, ref V));
            AssertBox(X, Y, Z, V);
            foreach (Facet f in FacetList)
            {
                (f.P2, f.P3) = (f.P3, f.P2);
            }
            Assert.Equal(ErrorCode.ok, new StlVolumeCalc().CalculateAttributes(FacetList, ref X, ref Y, ref Z, ref V));
            AssertBox(X, Y, Z, V, -1);
        }

        [Fact]
        public void CalcReportsMissingFile()
        {
            float X = 0, Y = 0, Z = 0, V = 0;
            // For a missing file, the reported error comes from the binary attempt.
            Assert.Equal(ErrorCode.errorUnableToOpenBinaryFile, new StlVolumeCalc().Calc(Path.Combine(Folder, "none.stl"), ref X, ref Y, ref Z, ref V));
        }
    }
}
