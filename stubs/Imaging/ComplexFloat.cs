// Stand-in for the maker's imaging library: ComplexFloat, a single-precision complex number.
namespace Rendario.Imaging.Math
{
    public struct ComplexFloat
    {
        public ComplexFloat(float real, float imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }

        public float Real { get; }

        public float Imaginary { get; }

        /// <summary>|z| = sqrt(re² + im²), e.g. 3 + 4i gives 5.</summary>
        public static float Modulus(ComplexFloat value) =>
            (float)System.Math.Sqrt((double)value.Real * value.Real + (double)value.Imaginary * value.Imaginary);
    }
}
