/*
 * Contract for Valnevo pages: build UI into a root, share state.
 */
using UnityEngine;
using UnityEngine.UIElements;

public interface IValnevoPage
{
    void BuildUI(Valnevo valnevo, VisualElement root);
    void OnDisable();
    ValnevoState state {get; set;}
    virtual void OnGUI() {}
}
