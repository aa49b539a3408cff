/*
 * Declares an empty class with no members or behavior.
 */
namespace AlreTro.Steps
{
    class ClearAnnotationStoreStep
    {
    }
}
