# UV atlas of EvteTix (016 XAtlasNative imports "xatlas"): a small chart-and-grid stand-in, no xatlas package in Debian.
TARGETS += $(BUILD)/libxatlas.so

xatlas: $(BUILD)/libxatlas.so

$(BUILD)/libxatlas.so: xatlas/xatlas.c | $(BUILD)
	$(CC) $(CFLAGS) -shared -o $@ $< -lm

.PHONY: xatlas
