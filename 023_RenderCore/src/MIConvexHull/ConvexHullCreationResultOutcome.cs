/*
 * Enumerates seven hull-creation outcomes, with Success first and therefore the default value.
 */
namespace MIConvexHull
{
    public enum ConvexHullCreationResultOutcome
    {
        Success,
        DimensionSmallerTwo,
        DimensionTwoWrongMethod,
        NotEnoughVerticesForDimension,
        NonUniformDimension,
        DegenerateData,
        UnknownError
    }
}
