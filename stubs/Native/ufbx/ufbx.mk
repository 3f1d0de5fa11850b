# ufbx layer of EvteTix (016 UfbxNative imports "ufbx"), over Debian's libassimp (libassimp-dev).
TARGETS += $(BUILD)/libufbx.so

ufbx: $(BUILD)/libufbx.so

$(BUILD)/libufbx.so: ufbx/ufbx.c | $(BUILD)
	$(CC) $(CFLAGS) -shared -o $@ $< -lassimp

.PHONY: ufbx
