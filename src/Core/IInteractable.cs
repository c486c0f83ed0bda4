/*
 * Contract for anything that exposes prompt text and an interaction to run.
 */
namespace Husk.Core
{
    public interface IInteractable
    {
        string Prompt { get; }
        void Interact();
    }
}
