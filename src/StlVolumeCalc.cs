using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace StlVolumeCalc
{
    /// <summary>
    /// Container class for the 3D coordinates of the vertex or the normal
    /// </summary>
    public class Vector
    {
        /// <summary>
        /// The a element of the vector or the x component of the vertex
        /// </summary>
        public float a { get; set; }
        /// <summary>
        /// The b element of the vector or the y component of the vertex
        /// </summary>
        public float b { get; set; }
        /// <summary>
        /// The c element of the vector or the z component of the vertex.
        /// </summary>
        public float c { get; set; }

        /// <summary>
        /// Construction method for this 
        /// </summary>
        /// <param name="A">The a element of the vector or the x component of the veretex</param>
        /// <param name="B">The b element of the vector or the y component of the vertex</param>
        /// <param name="C">The c element of the vector or the z component of the vertex</param>
        public Vector(float A, float B, float C)
        {
            a = A;
            b = B;
            c = C;
        }
    }

    /// <summary>
    /// Container class that tokenizes a single facet of an STL file
    /// </summary>
    public class Facet
    {
        /// <summary>
        /// Constructor that assignes the stl facet normal and the three vertices of 
        /// the triangle face
        /// </summary>
        /// <param name="Ni">facet normal x componet</param>
        /// <param name="Nj">facet normal y componet</param>
        /// <param name="Nk">facet normal z componet</param>
        /// <param name="P1x">Vertex1 x componet</param>
        /// <param name="P1y">Vertex1 y componet</param>
        /// <param name="P1z">Vertex1 z componet</param>
        /// <param name="P2x">Vertex2 x componet</param>
        /// <param name="P2y">Vertex2 y componet</param>
        /// <param name="P2z">Vertex2 z componet</param>
        /// <param name="P3x">Vertex3 x componet</param>
        /// <param name="P3y">Vertex3 y componet</param>
        /// <param name="P3z">Vertex3 z componet</param>
        public Facet(float Ni, float Nj, float Nk, float P1x, float P1y,
            float P1z, float P2x, float P2y, float P2z, float P3x, float P3y, float P3z)
        {
            Normal = new Vector(Ni, Nj, Nk);
            P1 = new Vector(P1x, P1y, P1z);
            P2 = new Vector(P2x, P2y, P2z);
            P3 = new Vector(P3x, P3y, P3z);
        }

        /// <summary>
        /// STL Facet Normal
        /// </summary>
        public Vector Normal { get; set; }
        /// <summary>
        /// STL Outer loop, Vertex 1
        /// </summary>
        public Vector P1 { get; set; }
        /// <summary>
        /// STL Outer loop, Vertex 2
        /// </summary>
        public Vector P2 { get; set; }
        /// <summary>
        /// STL Outer Loop, Vertex 3
        /// </summary>
        public Vector P3 { get; set; }
    }

    /// <summary>
    /// These are the error codes for this class.  
    /// Possibly not all of the error codes have been used.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// everything went well so there is no error
        /// </summary>
        ok = 0,
        /// <summary>
        /// The data file format might be invalid
        /// </summary>
        errorUnableParseAsciiFile = 1,
        /// <summary>
        /// The Ascii form of the file could not be opened.  Is
        /// there another program that has it opened?
        /// </summary>
        errorUnableToOpenAsciiFile = 2,
        /// <summary>
        /// The binary form of the STL file can not be opened.
        /// </summary>
        errorUnableToOpenBinaryFile = 3,
        /// <summary>
        /// Unable to read the data file.  Once it is opened it must
        /// be possible to read it.
        /// </summary>
        errorUnableToReadFile = 4,
        /// <summary>
        /// This file might not be in the correct STL format.  It may either have bad
        /// data or is missing a "facet" token.
        /// </summary>
        errorMissingFacetNormalToken = 5,
        /// <summary>
        /// One of the tokens has bad data or unable to parse a token.  Try regenerating
        /// it or find its source code and re-save it.  This may be caused by a software 
        /// bug in the creating program or in this one.
        /// </summary>
        errorNormalToken = 6,
        /// <summary>
        /// This file might not be in the correct STL format.  It is missing an "endloop" token.  Try regenerating
        /// it or find its source code and re-save it.  This may be caused by a software 
        /// bug in the creating program or in this one.
        /// </summary>
        errorMissingEndLoopToken = 7,
        /// <summary>
        /// This file might not be in the correct STL format.  It is missing an "endfacet" token.  Try regenerating
        /// it or find its source code and re-save it.  This may be caused by a software 
        /// bug in the creating program or in this one.
        /// </summary>
        errorMissingEndFacetToken = 8,
        /// <summary>
        /// There are two possibilities.  The binary file might say that the count is say 
        /// 90 however it actually has fewer facets or the ascii file must have removed 
        /// the last few facets.
        /// </summary>
        errorShortFacetList = 9
    };

    /// <summary>
    /// Calculates the volume and other attributes from a STL file.
    /// Funtionality has been added to read the file and acual calculation of the attributes.
    /// </summary>
    public class StlVolumeCalc
    {
        /// <summary>
        /// Reads a STL file in its ascii format.
        /// </summary>
        /// <param name="Filename">Full name to read</param>
        /// <param name="FacetList">List of facet normals and vertices to return to the caller</param>
        /// <returns>Returns error code ok if everything went well</returns>
        public ErrorCode ReadStlAsciiFile(string Filename, ref List<Facet> FacetList)
        {
            // Reads the whole text form into memory and returns the first error code met, parsing
            // one seven-line facet block per pass.
            StreamReader SR;
            string File;
            string[] TokenList;
            int Ptr = 0;
            string[] SubToken;
            float Ni = 0;
            float Nj = 0;
            float Nk = 0;
            float Ax = 0;
            float Ay = 0;
            float Az = 0;
            float Bx = 0;
            float By = 0;
            float Bz = 0;
            float Cx = 0;
            float Cy = 0;
            float Cz = 0;

            try
            {
                SR = new StreamReader(Filename);
            }
            catch
            {
                return ErrorCode.errorUnableToOpenAsciiFile;
            }
            File = SR.ReadToEnd();
            SR.Close();
            SR.Dispose();

            // Lower-casing lets keyword matching ignore case.
            File = File.ToLowerInvariant();
            File = File.Replace("\r\n", "\r").Replace("\n", "\r");
            File = File.Replace("\t", " ");
            // Runs of spaces are shrunk longest first, so that splitting on one space yields
            // consecutive fields without empty entries for typical indentation.
            File = File.Replace("     ", " ");
            File = File.Replace("    ", " ");
            File = File.Replace("   ", " ");
            File = File.Replace("  ", " ");
            // CRLF and newline-only line ends have both become carriage returns, so lines are
            // split on carriage returns.
            TokenList = File.Split('\r');
            // Index 0 is the header line and is skipped, so parsing begins at the first facet
            // line.
            Ptr++;
            do
            {
                try
                {
                    // "facet" also matches a line holding "endfacet". Reading past the end of the
                    // token list is caught here and reported as a parse error.
                    if (!TokenList[Ptr].Contains("facet"))
                    {
                        return ErrorCode.errorMissingFacetNormalToken;
                    }
                }
                catch
                {
                    return ErrorCode.errorUnableParseAsciiFile;
                }
                // The rest of the block and the line after it must be in the token list, so a
                // file cut short is reported as a parse error.
                if (Ptr + 7 >= TokenList.Length)
                {
                    return ErrorCode.errorUnableParseAsciiFile;
                }

                // The substring starts at "facet", so the split gives "facet", "normal", then the
                // three components at indexes 2 to 4.
                SubToken = TokenList[Ptr].Substring(TokenList[Ptr].IndexOf("facet")).Split(' ');
                try
                {
                    Ni = float.Parse(SubToken[2], CultureInfo.InvariantCulture);
                    Nj = float.Parse(SubToken[3], CultureInfo.InvariantCulture);
                    Nk = float.Parse(SubToken[4], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return ErrorCode.errorNormalToken;
                }
                Ptr++;

                if (!TokenList[Ptr].Contains("outer"))
                {
                    return ErrorCode.errorMissingFacetNormalToken;
                }
                Ptr++;
                // The substring starts at "vertex", so the coordinates are at indexes 1 to 3.
                try
                {
                    SubToken = TokenList[Ptr].Substring(TokenList[Ptr].IndexOf("vertex")).Split(' ');
                    Ax = float.Parse(SubToken[1], CultureInfo.InvariantCulture);
                    Ay = float.Parse(SubToken[2], CultureInfo.InvariantCulture);
                    Az = float.Parse(SubToken[3], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return ErrorCode.errorNormalToken;
                }
                Ptr++;

                try
                {
                    SubToken = TokenList[Ptr].Substring(TokenList[Ptr].IndexOf("vertex")).Split(' ');
                    Bx = float.Parse(SubToken[1], CultureInfo.InvariantCulture);
                    By = float.Parse(SubToken[2], CultureInfo.InvariantCulture);
                    Bz = float.Parse(SubToken[3], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return ErrorCode.errorNormalToken;
                }
                Ptr++;

                try
                {
                    SubToken = TokenList[Ptr].Substring(TokenList[Ptr].IndexOf("vertex")).Split(' ');
                    Cx = float.Parse(SubToken[1], CultureInfo.InvariantCulture);
                    Cy = float.Parse(SubToken[2], CultureInfo.InvariantCulture);
                    Cz = float.Parse(SubToken[3], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return ErrorCode.errorNormalToken;
                }
                Ptr++;

                if (!TokenList[Ptr].Contains("endloop"))
                {
                    return ErrorCode.errorMissingEndLoopToken;
                }
                Ptr++;
                if (!TokenList[Ptr].Contains("endfacet"))
                {
                    return ErrorCode.errorMissingEndFacetToken;
                }

                // Facets are appended to the caller's list, which is never cleared here. Facets
                // read before an error stay in the list.
                FacetList.Add(new Facet(Ni, Nj, Nk, Ax, Ay, Az, Bx, By, Bz, Cx, Cy, Cz));

                Ptr++;
            } while (!TokenList[Ptr].Contains("endsolid"));
            return ErrorCode.ok;
        }

        /// <summary>
        /// Reads an STL file in its binary format
        /// </summary>
        /// <param name="Filename"></param>
        /// <param name="FacetList">List of facet normals and vertices to return to the caller</param>
        /// <returns>Returns error code ok if everything went well</returns>
        public ErrorCode ReadStlBinFile(string Filename, ref List<Facet> FacetList)
        {
            BinaryReader BR = null;
            int NumberOfFacets;
            byte[] Burn = new byte[80];
            float Ni = 0;
            float Nj = 0;
            float Nk = 0;
            float Ax = 0;
            float Ay = 0;
            float Az = 0;
            float Bx = 0;
            float By = 0;
            float Bz = 0;
            float Cx = 0;
            float Cy = 0;
            float Cz = 0;
            try
            {
                // FileMode.Open fails if the file does not exist, and that failure is reported as
                // the binary open error.
                BR = new BinaryReader(File.Open(Filename, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            catch
            {
                return ErrorCode.errorUnableToOpenBinaryFile;
            }

            try
            {
                // The 80-byte header carries no geometry and is discarded.
                BR.Read(Burn, 0, 80);
                // The declared facet count is a 32-bit integer, read little-endian by
                // BinaryReader. A count of zero or less reads no facets and returns ok.
                NumberOfFacets = BR.ReadInt32();
                // Each record is 50 bytes: twelve 4-byte floats and a 2-byte attribute word.
                for (int ii = 0; ii < NumberOfFacets; ii++)
                {
                    Ni = BR.ReadSingle();
                    Nj = BR.ReadSingle();
                    Nk = BR.ReadSingle();

                    Ax = BR.ReadSingle();
                    Ay = BR.ReadSingle();
                    Az = BR.ReadSingle();

                    Bx = BR.ReadSingle();
                    By = BR.ReadSingle();
                    Bz = BR.ReadSingle();

                    Cx = BR.ReadSingle();
                    Cy = BR.ReadSingle();
                    Cz = BR.ReadSingle();
                    // The attribute word is read only to move to the next record.
                    BR.ReadInt16();

                    FacetList.Add(new Facet(Ni, Nj, Nk, Ax, Ay, Az, Bx, By, Bz, Cx, Cy, Cz));
                }
            }
            catch
            {
                BR.Close();
                return ErrorCode.errorShortFacetList;
            }
            BR.Close();
            return ErrorCode.ok;
        }

        /// <summary>
        /// This method actually does the calcuation of the geometry attributes.
        /// </summary>
        /// <param name="FacetList"></param>
        /// <param name="XLength">Length of the part in the x-direction</param>
        /// <param name="YLength">Length of the part in the y-direction</param>
        /// <param name="ZLength">Length of the part in the z-direction</param>
        /// <param name="Volume">Volume of the part</param>
        /// <returns></returns>
        public ErrorCode CalculateAttributes(
            List<Facet> FacetList,
            ref float XLength,
            ref float YLength, ref float ZLength, ref float Volume)
        {
            // The sentinels sit near the float limits, so the first vertex always replaces them.
            float MaxX = -3.4E+38F;
            float MaxY = -3.4E+38F;
            float MaxZ = -3.4E+38F;
            float MinX = 3.4E+38F;
            float MinY = 3.4E+38F;
            float MinZ = 3.4E+38F;
            Volume = 0;
            foreach (Facet f in FacetList)
            {
                if (f.P1.a > MaxX)
                {
                    MaxX = f.P1.a;
                }
                if (f.P2.a > MaxX)
                {
                    MaxX = f.P2.a;
                }
                if (f.P3.a > MaxX)
                {
                    MaxX = f.P3.a;
                }
                if (f.P1.b > MaxY)
                {
                    MaxY = f.P1.b;
                }
                if (f.P2.b > MaxY)
                {
                    MaxY = f.P2.b;
                }
                if (f.P3.b > MaxY)
                {
                    MaxY = f.P3.b;
                }
                if (f.P1.c > MaxZ)
                {
                    MaxZ = f.P1.c;
                }
                if (f.P2.c > MaxZ)
                {
                    MaxZ = f.P2.c;
                }
                if (f.P3.c > MaxZ)
                {
                    MaxZ = f.P3.c;
                }
                if (f.P1.a < MinX)
                {
                    MinX = f.P1.a;
                }
                if (f.P2.a < MinX)
                {
                    MinX = f.P2.a;
                }
                if (f.P3.a < MinX)
                {
                    MinX = f.P3.a;
                }
                if (f.P1.b < MinY)
                {
                    MinY = f.P1.b;
                }
                if (f.P2.b < MinY)
                {
                    MinY = f.P2.b;
                }
                if (f.P3.b < MinY)
                {
                    MinY = f.P3.b;
                }
                if (f.P1.c < MinZ)
                {
                    MinZ = f.P1.c;
                }
                if (f.P2.c < MinZ)
                {
                    MinZ = f.P2.c;
                }
                if (f.P3.c < MinZ)
                {
                    MinZ = f.P3.c;
                }
                // The lengths are rewritten after every facet, so they hold the full extent only
                // once the loop ends. With an empty list they are never assigned and keep the
                // caller's values, while Volume stays 0.
                XLength = MaxX - MinX;
                YLength = MaxY - MinY;
                ZLength = MaxZ - MinZ;

                // Terms use a, b, c as x, y, z. The products are formed in float, so large
                // coordinates lose precision before the sum.
                float Term1 = f.P3.a * f.P2.b * f.P1.c;
                float Term2 = f.P2.a * f.P3.b * f.P1.c;
                float Term3 = f.P3.a * f.P1.b * f.P2.c;
                float Term4 = f.P1.a * f.P3.b * f.P2.c;
                float Term5 = f.P2.a * f.P1.b * f.P3.c;
                float Term6 = f.P1.a * f.P2.b * f.P3.c;
                // Each facet adds the signed volume of the tetrahedron formed by the origin and
                // its three vertices: the triple product P1·(P2×P3), which the six terms expand,
                // divided by 6. For example, (1,0,0), (0,1,0), (0,0,1) gives a product of 1 and adds
                // 1/6. The sign follows vertex order, so a closed mesh wound counter-clockwise
                // seen from outside sums to a positive volume.
                Volume = Volume + (1.0F / 6.0F) * (-Term1 + Term2 + Term3 - Term4 - Term5 + Term6);
            }
            return ErrorCode.ok;
        }

        /// <summary>
        /// Top level call to calculate the geometries of a STL file.
        /// </summary>
        /// <param name="Filename">Full name of a binary or ascii STL file</param>
        /// <param name="XLength">Returned Length of the part in the x-direction</param>
        /// <param name="YLength">Returned Length of the part in the y-direction</param>
        /// <param name="ZLength">Returned Length of the part in the z-direction</param>
        /// <param name="Volume">Returned Volume of the part</param>
        /// <returns>Returns ErrorCode ok if everything went well.</returns>
        public ErrorCode Calc(string Filename, ref float XLength, ref float YLength, ref float ZLength, ref float Volume)
        {
            // A new list is made per call, so results from earlier files do not mix in.
            List<Facet> FacetList = new List<Facet>();
            ErrorCode Err;

            // The text form is tried first, and any error from it falls back to the binary reader.
            // Only the binary error code reaches the caller. Facets from a partly read text form
            // are cleared before the binary reader runs.
            if ((Err = ReadStlAsciiFile(Filename, ref FacetList)) != ErrorCode.ok)
            {
                FacetList.Clear();
                if ((Err = ReadStlBinFile(Filename, ref FacetList)) != ErrorCode.ok)
                {
                    return Err;
                }
            }

            // CalculateAttributes only ever returns ok, so this branch is not taken.
            if ((Err = CalculateAttributes(FacetList, ref XLength, ref YLength, ref ZLength, ref Volume)) != ErrorCode.ok)
            {
                return Err;
            }
            return ErrorCode.ok;
        }
    }
}
