# FBX importer of 012 (GARTATRO.FbxImporter.Sdk, DllImport "unity_mesh_importer"), over
# Debian's libassimp (apt-get install libassimp-dev).
TARGETS += $(BUILD)/libunity_mesh_importer.so

fbximporter: $(BUILD)/libunity_mesh_importer.so

$(BUILD)/libunity_mesh_importer.so: fbximporter/unity_mesh_importer.c | $(BUILD)
	$(CC) $(CFLAGS) -shared -o $@ $< -lassimp -lpthread -lm

.PHONY: fbximporter
