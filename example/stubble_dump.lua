-- The smallest demo: the loader builds a shader from the files beside this script, and each
-- frame clears the screen with a colour that follows the demo's time. It ends after 20 seconds.
local shader

stubble = {
    load_resource_and_render_loader = function()
        shader = Shader.makeFromFiles("example.vert", "example.frag")
        return false
    end
}

function run_frame()
    local t = platform:get_time_s()
    gl.ClearColor(0.5 + 0.5 * math.sin(t), 0.5 + 0.5 * math.sin(t * 1.3 + 2), 0.5 + 0.5 * math.sin(t * 1.7 + 4), 1)
    gl.Clear(16384) -- GL_COLOR_BUFFER_BIT
    return t < 20
end
