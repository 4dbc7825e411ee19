/*
 * Chooses between the ImGui and Native rendering paths.
 */
namespace RentaRia
{
    public enum RenderMode
    {
        ImGui,
        Native
    }
}
