namespace RenderCore.Systems;

/// <summary>
/// Maps <see cref="PassId"/>s to <see cref="IMeshRenderer"/> implementations,
/// describing which rendering passes an object participates in and which
/// renderer to use for each pass.
/// </summary>
public class MeshPassRenderer {
    private readonly PassId[] _passIds;
    private readonly IMeshRenderer[] _techniques;

    public ReadOnlySpan<PassId> PassIds => _passIds;
    public ReadOnlySpan<IMeshRenderer> Techniques => _techniques;

    /// <summary>
    /// Order of the pairs is kept; a repeated pass id is stored twice and lookups return the first
    /// match.
    /// </summary>
    public MeshPassRenderer(params (PassId Pass, IMeshRenderer Technique)[] passes) {
        _passIds = new PassId[passes.Length];
        _techniques = new IMeshRenderer[passes.Length];
        for(var i = 0; i < passes.Length; i++) {
            _passIds[i] = passes[i].Pass;
            _techniques[i] = passes[i].Technique;
        }
    }

    /// <summary>
    /// Returns null when the object takes no part in the pass.
    /// </summary>
    public IMeshRenderer? GetTechnique(PassId passId) {
        for(var i = 0; i < _passIds.Length; i++) {
            if(_passIds[i] == passId)
                return _techniques[i];
        }
        return null;
    }

    public bool HasPass(PassId passId) {
        for(var i = 0; i < _passIds.Length; i++) {
            if(_passIds[i] == passId)
                return true;
        }
        return false;
    }
}
