/*
 * Declares an empty public class with no members.
 */
namespace PostReconProcess
{
    public class PostProcessDefine
    {
    }
}
