// Stand-in for the game's shared shader include: the global camera block that shaders read.
layout (set = 0, binding = 0) uniform Global { struct { mat4 viewProjection; mat4 projection; int screenWidth; int screenHeight; } camera; } global;
