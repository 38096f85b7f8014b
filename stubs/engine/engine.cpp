// Stand-in for the editor's native engine library engine.dll. It is not the engine: it keeps
// projects, graphs, nodes and assets, knows two node types (RGB and Blur), renders RGB as its
// colour and passes an operator's input image on unfiltered, and reads and writes images and
// projects through libpng, libjpeg and libxml2. It exports only the functions that the editor's
// jobs call, cdecl, with UTF-16 strings as the DllImports in src/ declare them.
// Build: g++ -std=c++17 -shared -fPIC -fvisibility=hidden -I/usr/include/libxml2
//        -o engine.dll engine.cpp -lpng -ljpeg -lxml2
#include <algorithm>
#include <charconv>
#include <cmath>
#include <codecvt>
#include <csetjmp>
#include <cstdint>
#include <cstdio>
#include <cstring>
#include <locale>
#include <map>
#include <memory>
#include <string>
#include <vector>

#include <jpeglib.h>
#include <libxml/parser.h>
#include <libxml/tree.h>
#include <png.h>

#define EXPORT extern "C" __attribute__((visibility("default")))

typedef std::u16string ustr;

// ---- strings

static std::string to_utf8(const ustr& s)
{
    std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t> conv("?", u"?");
    return conv.to_bytes(s);
}

static ustr from_utf8(const std::string& s)
{
    std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t> conv("?", u"?");
    return conv.from_bytes(s);
}

static ustr from_c(const char16_t* s) { return s ? ustr(s) : ustr(); }

/// Fills a caller's buffer of size UTF-16 units: at most size-1 of them and a terminating 0.
static void copy_out(char16_t* out, int size, const ustr& s)
{
    if (!out || size <= 0)
        return;
    size_t n = std::min(s.size(), (size_t)size - 1);
    std::copy(s.begin(), s.begin() + n, out);
    out[n] = 0;
}

static ustr format_float(float v)
{
    char buf[32];
    auto res = std::to_chars(buf, buf + sizeof(buf), v);
    return ustr(buf, res.ptr);
}

/// Invariant form, whatever the locale; text that is no number gives 0.
static float parse_float(const ustr& s)
{
    std::string narrow(s.begin(), s.end());
    size_t start = narrow.find_first_not_of(' ');
    float v = 0.0f;
    if (start != std::string::npos)
        std::from_chars(narrow.data() + start, narrow.data() + narrow.size(), v);
    return v;
}

static long parse_long(const std::string& s, long def)
{
    long v = def;
    std::from_chars(s.data(), s.data() + s.size(), v);
    return v;
}

/// "(r,g,b[,a])": missing parts stay 0, alpha 1. False when there is no '('.
static bool parse_color(const ustr& s, float c[4])
{
    size_t open = s.find(u'(');
    if (open == ustr::npos)
        return false;
    c[0] = c[1] = c[2] = 0.0f;
    c[3] = 1.0f;
    size_t close = s.find(u')', open);
    ustr body = s.substr(open + 1, close == ustr::npos ? ustr::npos : close - open - 1);
    size_t pos = 0;
    for (int i = 0; i < 4 && pos <= body.size(); i++) {
        size_t comma = body.find(u',', pos);
        c[i] = parse_float(body.substr(pos, comma == ustr::npos ? ustr::npos : comma - pos));
        if (comma == ustr::npos)
            break;
        pos = comma + 1;
    }
    return true;
}

static ustr format_color(float r, float g, float b, float alpha)
{
    return u"(" + format_float(r) + u"," + format_float(g) + u"," + format_float(b) + u"," + format_float(alpha) + u")";
}

// ---- node type catalog

enum { PT_NONE, PT_UINT, PT_FLOAT, PT_RGB, PT_ENUM, PT_BOOL };
enum { CT_NONE, CT_SCALAR, CT_GREYSTREAM, CT_RGBSTREAM, CT_SCALAR_COLOR_RGB };

static const uint32_t NODETYPE_OP_FIRST = 1000;
static const uint32_t NODETYPE_NONE = 0xFFFFFFFFu;
static const uint32_t IDB_NEWNODE_GEN_RGB = 105;

struct ParamSpec {
    ustr name;
    uint32_t type;
    bool has_min, has_max;
    float min, max;
    std::vector<ustr> enum_names;
    ustr default_val;
};

struct GroupSpec {
    ustr name;
    std::vector<ParamSpec> params;
};

struct InputSpec {
    ustr name;
    uint32_t type;
};

struct TypeSpec {
    uint32_t type;
    ustr name;
    uint32_t resource_id;
    uint32_t category;
    std::vector<GroupSpec> groups;
    std::vector<InputSpec> inputs;
};

struct CategorySpec {
    ustr name, description;
};

static ParamSpec roi_param(const ustr& name, const ustr& default_val)
{
    return {name, PT_FLOAT, true, true, 0.0f, 1.0f, {}, default_val};
}

static const std::vector<TypeSpec> type_specs = {
    {0, u"RGB", IDB_NEWNODE_GEN_RGB, 0,
     {{u"General", {{u"color", PT_RGB, false, false, 0.0f, 0.0f, {}, u"(0.0,0.0,0.0)"}}}},
     {{u"color", CT_SCALAR_COLOR_RGB}}},
    {1005, u"Blur", 305, 0,
     {{u"General",
       {{u"type", PT_ENUM, false, false, 0.0f, 0.0f, {u"Box", u"Gaussian", u"Bartlett"}, u"Box"},
        {u"size", PT_FLOAT, true, true, 0.0f, 1.0f, {}, u"0.03"},
        {u"direction", PT_ENUM, false, false, 0.0f, 0.0f, {u"horizontal", u"vertical", u"both"}, u"both"}}},
      {u"Region Of Interest",
       {roi_param(u"roi-left", u"0.0"), roi_param(u"roi-top", u"0.0"), roi_param(u"roi-right", u"1.0"),
        roi_param(u"roi-bottom", u"1.0")}}},
     {{u"RGB", CT_RGBSTREAM}, {u"type", CT_SCALAR}, {u"size", CT_SCALAR}, {u"direction", CT_SCALAR},
      {u"roi-left", CT_SCALAR}, {u"roi-top", CT_SCALAR}, {u"roi-right", CT_SCALAR}, {u"roi-bottom", CT_SCALAR}}},
};

static const std::vector<CategorySpec> gen_categories = {{u"Simple", u"simple generators"}};
static const std::vector<CategorySpec> op_categories = {{u"Blur", u"operators which blur images"}};

static const TypeSpec* find_type_spec(uint32_t type)
{
    for (const TypeSpec& spec : type_specs)
        if (spec.type == type)
            return &spec;
    return nullptr;
}

// ---- images

struct ImgBuf {
    uint32_t w, h;
    std::vector<float> px; // RGBA, row by row

    ImgBuf(uint32_t width, uint32_t height) : w(width), h(height), px((size_t)width * height * 4, 0.0f) {}
};

/// Buffers of one size; the pool owns those it holds, a caller owns one until it is returned.
struct Pool {
    uint32_t w, h;
    std::vector<std::unique_ptr<ImgBuf>> free_bufs;

    std::unique_ptr<ImgBuf> acquire()
    {
        if (free_bufs.empty())
            return std::unique_ptr<ImgBuf>(new ImgBuf(w, h));
        std::unique_ptr<ImgBuf> buf = std::move(free_bufs.back());
        free_bufs.pop_back();
        return buf;
    }

    void give_back(std::unique_ptr<ImgBuf> buf) { free_bufs.push_back(std::move(buf)); }
};

static uint8_t to_byte(float v)
{
    return (uint8_t)std::lround(std::min(std::max(v, 0.0f), 1.0f) * 255.0f);
}

/// One row as bytes R,G,B[,A] in that order when bgr is false, B,G,R,A when it is true.
static void convert_row(uint8_t* out, const ImgBuf* buf, uint32_t y, bool bgr, int channels, bool keep_alpha)
{
    const float* p = &buf->px[(size_t)y * buf->w * 4];
    for (uint32_t x = 0; x < buf->w; x++, p += 4, out += channels) {
        out[0] = to_byte(p[bgr ? 2 : 0]);
        out[1] = to_byte(p[1]);
        out[2] = to_byte(p[bgr ? 0 : 2]);
        if (channels == 4)
            out[3] = keep_alpha ? to_byte(p[3]) : 255;
    }
}

/// Pixels of channels bytes each into RGBA floats; alpha 1 where the bytes have none.
static void from_bytes(float* px, const uint8_t* bytes, size_t pixels, int channels)
{
    for (size_t i = 0; i < pixels; i++)
        for (int k = 0; k < 4; k++)
            px[i * 4 + k] = k < channels ? bytes[i * channels + k] / 255.0f : 1.0f;
}

struct JpegError {
    jpeg_error_mgr mgr;
    jmp_buf jump;
};

static void jpeg_fail(j_common_ptr cinfo) { longjmp(((JpegError*)cinfo->err)->jump, 1); }
static void jpeg_quiet(j_common_ptr) {}

static ImgBuf* read_jpeg(FILE* f)
{
    jpeg_decompress_struct cinfo;
    JpegError err;
    ImgBuf* volatile buf = nullptr;
    cinfo.err = jpeg_std_error(&err.mgr);
    err.mgr.error_exit = jpeg_fail;
    err.mgr.output_message = jpeg_quiet;
    if (setjmp(err.jump)) {
        jpeg_destroy_decompress(&cinfo);
        delete buf;
        return nullptr;
    }
    jpeg_create_decompress(&cinfo);
    jpeg_stdio_src(&cinfo, f);
    jpeg_read_header(&cinfo, TRUE);
    cinfo.out_color_space = JCS_RGB;
    jpeg_start_decompress(&cinfo);
    buf = new ImgBuf(cinfo.output_width, cinfo.output_height);
    JSAMPARRAY row = (*cinfo.mem->alloc_sarray)((j_common_ptr)&cinfo, JPOOL_IMAGE, cinfo.output_width * 3, 1);
    while (cinfo.output_scanline < cinfo.output_height) {
        float* p = &buf->px[(size_t)cinfo.output_scanline * buf->w * 4];
        jpeg_read_scanlines(&cinfo, row, 1);
        from_bytes(p, row[0], buf->w, 3);
    }
    jpeg_finish_decompress(&cinfo);
    jpeg_destroy_decompress(&cinfo);
    return buf;
}

/// A PNG or JPEG file as an image, or null when it is neither or cannot be read.
static std::unique_ptr<ImgBuf> read_image(const std::string& path)
{
    FILE* f = fopen(path.c_str(), "rb");
    if (!f)
        return nullptr;
    unsigned char sig[8] = {0};
    size_t got = fread(sig, 1, sizeof(sig), f);
    rewind(f);
    std::unique_ptr<ImgBuf> buf;
    if (got == sizeof(sig) && png_sig_cmp(sig, 0, sizeof(sig)) == 0) {
        png_image img;
        memset(&img, 0, sizeof(img));
        img.version = PNG_IMAGE_VERSION;
        if (png_image_begin_read_from_stdio(&img, f)) {
            img.format = PNG_FORMAT_RGBA;
            std::vector<uint8_t> bytes(PNG_IMAGE_SIZE(img));
            if (png_image_finish_read(&img, nullptr, bytes.data(), 0, nullptr)) {
                buf.reset(new ImgBuf(img.width, img.height));
                from_bytes(buf->px.data(), bytes.data(), (size_t)img.width * img.height, 4);
            }
        }
        png_image_free(&img);
    }
    else if (got >= 2 && sig[0] == 0xFF && sig[1] == 0xD8) {
        buf.reset(read_jpeg(f));
    }
    fclose(f);
    return buf;
}

// ---- model

struct Project;

/// Sets field and marks dirty, only when the value really changes.
template <class T> static void set_changed(T& field, const T& val, bool& dirty)
{
    if (field != val) {
        field = val;
        dirty = true;
    }
}

struct Node {
    uint32_t type = NODETYPE_NONE;
    ustr name;
    int x = 0, y = 0, w = 0, h = 0;
    bool minimized = false, disabled = false;
    bool primary_selected = false, secondary_selected = false;
    bool dirty = false;
    bool rendering = false;
    std::map<ustr, ustr> params;     // parameter name -> value as text
    std::map<ustr, Node*> inputs;    // input name -> node whose output feeds it
    std::vector<Node*> outputs;      // nodes that output 0 feeds

    template <class T> void set(T& field, const T& val) { set_changed(field, val, dirty); }

    /// Adds the defaults of the current type; values already stored stay.
    void add_default_params()
    {
        const TypeSpec* spec = find_type_spec(type);
        if (!spec)
            return;
        for (const GroupSpec& group : spec->groups)
            for (const ParamSpec& param : group.params)
                params.insert({param.name, param.default_val});
    }

    const ParamSpec* param_spec(uint32_t group_index, uint32_t param_index) const
    {
        const TypeSpec* spec = find_type_spec(type);
        if (!spec || group_index >= spec->groups.size() || param_index >= spec->groups[group_index].params.size())
            return nullptr;
        return &spec->groups[group_index].params[param_index];
    }

    /// The stored text of a parameter, null when none is stored.
    const ustr* param_text(uint32_t group_index, uint32_t param_index) const
    {
        const ParamSpec* spec = param_spec(group_index, param_index);
        auto it = params.find(spec ? spec->name : ustr());
        return it == params.end() ? nullptr : &it->second;
    }

    void set_typed_param(uint32_t group_index, uint32_t param_index, uint32_t param_type, const ustr& value)
    {
        const ParamSpec* spec = param_spec(group_index, param_index);
        if (spec && spec->type == param_type)
            set(params[spec->name], value);
    }

    const InputSpec* input_spec(uint32_t input_index) const
    {
        const TypeSpec* spec = find_type_spec(type);
        return spec && input_index < spec->inputs.size() ? &spec->inputs[input_index] : nullptr;
    }

    Node* input_node(const ustr& input_name) const
    {
        auto it = inputs.find(input_name);
        return it == inputs.end() ? nullptr : it->second;
    }

    void remove_outputs_to(Node* other)
    {
        auto end = std::remove(outputs.begin(), outputs.end(), other);
        if (end != outputs.end()) {
            outputs.erase(end, outputs.end());
            dirty = true;
        }
    }

    void remove_inputs_from(Node* other)
    {
        for (auto it = inputs.begin(); it != inputs.end();) {
            if (it->second == other) {
                it = inputs.erase(it);
                dirty = true;
            }
            else
                ++it;
        }
    }
};

struct Graph {
    ustr name;
    std::vector<std::unique_ptr<Node>> nodes;
    Node* primary = nullptr;
    std::vector<Node*> secondaries;
    bool dirty = false;

    bool is_dirty() const
    {
        return dirty || std::any_of(nodes.begin(), nodes.end(), [](const std::unique_ptr<Node>& n) { return n->dirty; });
    }

    void reset_dirty()
    {
        dirty = false;
        for (auto& n : nodes)
            n->dirty = false;
    }

    void add(Node* node)
    {
        nodes.emplace_back(node);
        dirty = true;
    }

    void clear_secondaries()
    {
        for (Node* n : secondaries)
            n->secondary_selected = false;
        secondaries.clear();
    }

    void set_primary(Node* node)
    {
        if (primary == node)
            return;
        if (primary)
            primary->primary_selected = false;
        if (node)
            node->primary_selected = true;
        primary = node;
        clear_secondaries();
    }

    /// Unlinks the node from its neighbours on both sides, then frees it.
    void delete_node(Node* node)
    {
        for (auto& in : node->inputs)
            in.second->remove_outputs_to(node);
        for (Node* out : node->outputs)
            out->remove_inputs_from(node);
        if (primary == node)
            primary = nullptr;
        secondaries.erase(std::remove(secondaries.begin(), secondaries.end(), node), secondaries.end());
        nodes.erase(std::remove_if(nodes.begin(), nodes.end(), [node](const std::unique_ptr<Node>& n) { return n.get() == node; }),
                    nodes.end());
        dirty = true;
    }
};

struct Asset {
    ustr name, filepath;
    std::unique_ptr<ImgBuf> img;
    bool dirty = false;
};

struct Assets {
    std::vector<std::unique_ptr<Asset>> items;
    int active = -1;
    bool dirty = false;

    bool is_dirty() const
    {
        return dirty || std::any_of(items.begin(), items.end(), [](const std::unique_ptr<Asset>& a) { return a->dirty; });
    }
};

struct Project {
    std::vector<std::unique_ptr<Graph>> graphs;
    int active = -1;
    Assets assets;
    uint32_t width = 256, height = 256, preview_permille = 1000;
    bool preview_showalpha = false, preview_supersampling = false;
    bool dirty = false;

    template <class T> void set(T& field, const T& val) { set_changed(field, val, dirty); }

    bool is_dirty() const
    {
        return dirty || assets.is_dirty() ||
               std::any_of(graphs.begin(), graphs.end(), [](const std::unique_ptr<Graph>& g) { return g->is_dirty(); });
    }

    void reset_dirty()
    {
        dirty = false;
        assets.dirty = false;
        for (auto& a : assets.items)
            a->dirty = false;
        for (auto& g : graphs)
            g->reset_dirty();
    }
};

struct RenderCtx {
    Project* project = nullptr;
    ImgBuf* target = nullptr;
    Pool* pool = nullptr;
    bool for_preview = false, preview_supersampling = false;
};

static Node* new_node(uint32_t type)
{
    Node* node = new Node();
    node->type = type;
    node->add_default_params();
    return node;
}

static Node* copy_without_connections(const Node* other)
{
    Node* node = new Node(*other);
    node->inputs.clear();
    node->outputs.clear();
    node->dirty = true;
    return node;
}

/// RGB fills the buffer with its colour; an operator passes the image on its first image input
/// on as it is. Disabled, unknown or unconnected gives transparent black, and so does a node
/// met again while it renders, as in a loop of connections.
static void render_into(Node* node, ImgBuf* out, RenderCtx* ctx)
{
    std::fill(out->px.begin(), out->px.end(), 0.0f);
    const TypeSpec* spec = find_type_spec(node->type);
    if (!spec || node->disabled || node->rendering)
        return;
    if (node->type < NODETYPE_OP_FIRST) {
        float c[4] = {0.0f, 0.0f, 0.0f, 1.0f};
        auto it = node->params.find(u"color");
        if (it != node->params.end())
            parse_color(it->second, c);
        for (size_t i = 0; i < out->px.size(); i += 4)
            std::copy(c, c + 4, &out->px[i]);
        return;
    }
    auto image_input = std::find_if(spec->inputs.begin(), spec->inputs.end(), [](const InputSpec& in) { return in.type == CT_RGBSTREAM; });
    Node* source = image_input == spec->inputs.end() ? nullptr : node->input_node(image_input->name);
    if (!source || !ctx->pool)
        return;
    node->rendering = true;
    std::unique_ptr<ImgBuf> buf = ctx->pool->acquire();
    render_into(source, buf.get(), ctx);
    if (buf->w == out->w && buf->h == out->h)
        out->px = buf->px;
    ctx->pool->give_back(std::move(buf));
    node->rendering = false;
}

// ---- project files

static void set_attr(xmlNodePtr elem, const char* name, const std::string& value)
{
    xmlNewProp(elem, BAD_CAST name, BAD_CAST value.c_str());
}

static std::string get_attr(xmlNodePtr elem, const char* name)
{
    xmlChar* value = xmlGetProp(elem, BAD_CAST name);
    std::string s = value ? (const char*)value : "";
    xmlFree(value);
    return s;
}

static long get_num(xmlNodePtr elem, const char* name, long def) { return parse_long(get_attr(elem, name), def); }

static std::vector<xmlNodePtr> children(xmlNodePtr elem, const char* name)
{
    std::vector<xmlNodePtr> found;
    for (xmlNodePtr c = elem->children; c; c = c->next)
        if (c->type == XML_ELEMENT_NODE && xmlStrcmp(c->name, BAD_CAST name) == 0)
            found.push_back(c);
    return found;
}

static long index_of(const Graph& graph, const Node* node)
{
    for (size_t i = 0; i < graph.nodes.size(); i++)
        if (graph.nodes[i].get() == node)
            return (long)i;
    return -1;
}

static bool write_project(const Project& p, const std::string& path)
{
    xmlDocPtr doc = xmlNewDoc(BAD_CAST "1.0");
    xmlNodePtr root = xmlNewNode(nullptr, BAD_CAST "project");
    xmlDocSetRootElement(doc, root);
    set_attr(root, "width", std::to_string(p.width));
    set_attr(root, "height", std::to_string(p.height));
    set_attr(root, "previewpermille", std::to_string(p.preview_permille));
    set_attr(root, "previewshowalpha", std::to_string(p.preview_showalpha));
    set_attr(root, "previewsupersampling", std::to_string(p.preview_supersampling));
    set_attr(root, "activegraph", std::to_string(p.active));
    set_attr(root, "activeasset", std::to_string(p.assets.active));
    for (const auto& g : p.graphs) {
        xmlNodePtr ge = xmlNewChild(root, nullptr, BAD_CAST "graph", nullptr);
        set_attr(ge, "name", to_utf8(g->name));
        for (const auto& n : g->nodes) {
            xmlNodePtr ne = xmlNewChild(ge, nullptr, BAD_CAST "node", nullptr);
            set_attr(ne, "type", std::to_string(n->type));
            set_attr(ne, "name", to_utf8(n->name));
            set_attr(ne, "x", std::to_string(n->x));
            set_attr(ne, "y", std::to_string(n->y));
            set_attr(ne, "w", std::to_string(n->w));
            set_attr(ne, "h", std::to_string(n->h));
            set_attr(ne, "minimized", std::to_string(n->minimized));
            set_attr(ne, "disabled", std::to_string(n->disabled));
            set_attr(ne, "primaryselected", std::to_string(n->primary_selected));
            // 0 for none, else the place in the order of secondary selections, from 1
            auto sec = std::find(g->secondaries.begin(), g->secondaries.end(), n.get());
            set_attr(ne, "secondaryselected", std::to_string(sec == g->secondaries.end() ? 0 : sec - g->secondaries.begin() + 1));
            for (const auto& param : n->params) {
                xmlNodePtr pe = xmlNewChild(ne, nullptr, BAD_CAST "param", nullptr);
                set_attr(pe, "name", to_utf8(param.first));
                set_attr(pe, "value", to_utf8(param.second));
            }
            for (const auto& in : n->inputs) {
                xmlNodePtr ie = xmlNewChild(ne, nullptr, BAD_CAST "input", nullptr);
                set_attr(ie, "name", to_utf8(in.first));
                set_attr(ie, "node", std::to_string(index_of(*g, in.second)));
            }
            for (const Node* out : n->outputs)
                set_attr(xmlNewChild(ne, nullptr, BAD_CAST "output", nullptr), "node", std::to_string(index_of(*g, out)));
        }
    }
    for (const auto& a : p.assets.items) {
        xmlNodePtr ae = xmlNewChild(root, nullptr, BAD_CAST "asset", nullptr);
        set_attr(ae, "name", to_utf8(a->name));
        set_attr(ae, "filepath", to_utf8(a->filepath));
    }
    bool ok = xmlSaveFormatFileEnc(path.c_str(), doc, "UTF-8", 1) >= 0;
    xmlFreeDoc(doc);
    return ok;
}

static Node* node_by_index(const Graph& graph, long index)
{
    return index >= 0 && (size_t)index < graph.nodes.size() ? graph.nodes[index].get() : nullptr;
}

static bool read_project(Project& p, const std::string& path)
{
    xmlDocPtr doc = xmlReadFile(path.c_str(), nullptr, XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING);
    if (!doc)
        return false;
    xmlNodePtr root = xmlDocGetRootElement(doc);
    if (!root || xmlStrcmp(root->name, BAD_CAST "project") != 0) {
        xmlFreeDoc(doc);
        return false;
    }
    Project read;
    read.width = get_num(root, "width", read.width);
    read.height = get_num(root, "height", read.height);
    read.preview_permille = get_num(root, "previewpermille", read.preview_permille);
    read.preview_showalpha = get_num(root, "previewshowalpha", 0) != 0;
    read.preview_supersampling = get_num(root, "previewsupersampling", 0) != 0;
    for (xmlNodePtr ge : children(root, "graph")) {
        Graph* g = new Graph();
        read.graphs.emplace_back(g);
        g->name = from_utf8(get_attr(ge, "name"));
        std::vector<xmlNodePtr> node_elems = children(ge, "node");
        std::vector<std::pair<long, Node*>> secondaries;
        for (xmlNodePtr ne : node_elems) {
            Node* n = new Node();
            g->nodes.emplace_back(n);
            n->type = get_num(ne, "type", NODETYPE_NONE);
            n->name = from_utf8(get_attr(ne, "name"));
            n->x = get_num(ne, "x", 0);
            n->y = get_num(ne, "y", 0);
            n->w = get_num(ne, "w", 0);
            n->h = get_num(ne, "h", 0);
            n->minimized = get_num(ne, "minimized", 0) != 0;
            n->disabled = get_num(ne, "disabled", 0) != 0;
            if (get_num(ne, "primaryselected", 0) != 0)
                g->set_primary(n);
            long sec = get_num(ne, "secondaryselected", 0);
            if (sec > 0)
                secondaries.push_back({sec, n});
            for (xmlNodePtr pe : children(ne, "param"))
                n->params[from_utf8(get_attr(pe, "name"))] = from_utf8(get_attr(pe, "value"));
        }
        std::sort(secondaries.begin(), secondaries.end());
        for (auto& sec : secondaries) {
            sec.second->secondary_selected = true;
            g->secondaries.push_back(sec.second);
        }
        for (size_t i = 0; i < node_elems.size(); i++) {
            Node* n = g->nodes[i].get();
            for (xmlNodePtr ie : children(node_elems[i], "input")) {
                Node* other = node_by_index(*g, get_num(ie, "node", -1));
                if (other)
                    n->inputs[from_utf8(get_attr(ie, "name"))] = other;
            }
            for (xmlNodePtr oe : children(node_elems[i], "output")) {
                Node* other = node_by_index(*g, get_num(oe, "node", -1));
                if (other)
                    n->outputs.push_back(other);
            }
        }
    }
    for (xmlNodePtr ae : children(root, "asset")) {
        Asset* a = new Asset();
        read.assets.items.emplace_back(a);
        a->name = from_utf8(get_attr(ae, "name"));
        a->filepath = from_utf8(get_attr(ae, "filepath"));
        a->img = read_image(to_utf8(a->filepath));
    }
    long active = get_num(root, "activegraph", -1);
    read.active = active >= 0 && (size_t)active < read.graphs.size() ? (int)active : -1;
    active = get_num(root, "activeasset", -1);
    read.assets.active = active >= 0 && (size_t)active < read.assets.items.size() ? (int)active : -1;
    xmlFreeDoc(doc);
    read.reset_dirty();
    p = std::move(read);
    return true;
}

// ---- exports: engine

EXPORT void init() {}
EXPORT void cleanup() {}

EXPORT void engine_convertline_b8g8r8x8(uint8_t* out, ImgBuf* buf, uint32_t y)
{
    if (y < buf->h)
        convert_row(out, buf, y, true, 4, false);
}

EXPORT void engine_convertline_b8g8r8x8_withalpha(uint8_t* out, ImgBuf* buf, uint32_t y)
{
    if (y < buf->h)
        convert_row(out, buf, y, true, 4, true);
}

EXPORT void engine_saveimage_png(char16_t* err, int err_size, const char16_t* filepath, ImgBuf* buf, int with_alpha)
{
    int channels = with_alpha ? 4 : 3;
    std::vector<uint8_t> bytes((size_t)buf->w * buf->h * channels);
    for (uint32_t y = 0; y < buf->h; y++)
        convert_row(&bytes[(size_t)y * buf->w * channels], buf, y, false, channels, true);
    png_image img;
    memset(&img, 0, sizeof(img));
    img.version = PNG_IMAGE_VERSION;
    img.width = buf->w;
    img.height = buf->h;
    img.format = with_alpha ? PNG_FORMAT_RGBA : PNG_FORMAT_RGB;
    ustr msg;
    if (!png_image_write_to_file(&img, to_utf8(from_c(filepath)).c_str(), 0, bytes.data(), 0, nullptr))
        msg = u"Could not save the image \"" + from_c(filepath) + u"\": " + from_utf8(img.message);
    png_image_free(&img);
    copy_out(err, err_size, msg);
}

// ---- exports: image buffers, pools, render contexts

EXPORT ImgBuf* imgbuf4f_create(uint32_t width, uint32_t height) { return new ImgBuf(width, height); }
EXPORT void imgbuf4f_delete(ImgBuf* buf) { delete buf; }

EXPORT Pool* pool4f_create(uint32_t width, uint32_t height, uint32_t initial_count)
{
    Pool* pool = new Pool{width, height, {}};
    for (uint32_t i = 0; i < initial_count; i++)
        pool->give_back(std::unique_ptr<ImgBuf>(new ImgBuf(width, height)));
    return pool;
}

EXPORT void pool4f_delete(Pool* pool) { delete pool; }

EXPORT RenderCtx* renderctx_create() { return new RenderCtx(); }
EXPORT void renderctx_delete(RenderCtx* ctx) { delete ctx; }
EXPORT void renderctx_set_target_buf(RenderCtx* ctx, ImgBuf* buf) { ctx->target = buf; }
EXPORT void renderctx_set_pool(RenderCtx* ctx, Pool* pool) { ctx->pool = pool; }
EXPORT void renderctx_set_for_preview(RenderCtx* ctx, int val) { ctx->for_preview = val != 0; }
EXPORT void renderctx_set_preview_supersampling(RenderCtx* ctx, int val) { ctx->preview_supersampling = val != 0; }
EXPORT void renderctx_set_project(RenderCtx* ctx, Project* project) { ctx->project = project; }

// ---- exports: project

EXPORT Project* project_create() { return new Project(); }
EXPORT void project_delete(Project* p) { delete p; }
EXPORT uint32_t project_width(Project* p) { return p->width; }
EXPORT uint32_t project_height(Project* p) { return p->height; }
EXPORT uint32_t project_preview_permille(Project* p) { return p->preview_permille; }
EXPORT void project_set_preview_permille(Project* p, uint32_t val) { p->set(p->preview_permille, val); }
EXPORT int project_preview_showalpha(Project* p) { return p->preview_showalpha; }
EXPORT void project_set_preview_showalpha(Project* p, int val) { p->set(p->preview_showalpha, val != 0); }
EXPORT int project_preview_supersampling(Project* p) { return p->preview_supersampling; }
EXPORT void project_set_preview_supersampling(Project* p, int val) { p->set(p->preview_supersampling, val != 0); }

EXPORT Graph* project_active_graph(Project* p) { return p->active < 0 ? nullptr : p->graphs[p->active].get(); }
EXPORT int project_active_graph_idx(Project* p) { return p->active; }

/// 0 when the index is already active or names no graph; -1 makes no graph active. Changing the
/// graph deactivates the active asset.
EXPORT int project_activate_graph_by_idx(Project* p, int index)
{
    if (index == p->active || index < -1 || index >= (int)p->graphs.size())
        return 0;
    p->active = index;
    p->assets.active = -1;
    return 1;
}

EXPORT Graph* project_add_graph_and_activate(Project* p)
{
    p->graphs.emplace_back(new Graph());
    p->active = (int)p->graphs.size() - 1;
    p->assets.active = -1;
    p->dirty = true;
    return p->graphs.back().get();
}

EXPORT uint32_t project_graph_count(Project* p) { return (uint32_t)p->graphs.size(); }
EXPORT Graph* project_graph_at(Project* p, uint32_t index) { return index < p->graphs.size() ? p->graphs[index].get() : nullptr; }

EXPORT void project_delete_active_graph(Project* p)
{
    if (p->active < 0)
        return;
    p->graphs.erase(p->graphs.begin() + p->active);
    p->active = -1;
    p->dirty = true;
}

EXPORT int project_dirty(Project* p) { return p->is_dirty(); }
EXPORT void project_reset_dirty(Project* p) { p->reset_dirty(); }
EXPORT Assets* project_assets(Project* p) { return &p->assets; }
EXPORT void project_clear(Project* p) { *p = Project(); }

EXPORT int project_read_from_file_xml(Project* p, const char16_t* filepath) { return read_project(*p, to_utf8(from_c(filepath))); }
EXPORT int project_write_xml_to_file(Project* p, const char16_t* filepath) { return write_project(*p, to_utf8(from_c(filepath))); }

// ---- exports: graph

EXPORT void graph_name(Graph* g, char16_t* out, int size) { copy_out(out, size, g->name); }

EXPORT void graph_set_name(Graph* g, const char16_t* name)
{
    set_changed(g->name, from_c(name), g->dirty);
}

EXPORT uint32_t graph_node_count(Graph* g) { return (uint32_t)g->nodes.size(); }
EXPORT Node* graph_node_at(Graph* g, uint32_t index) { return index < g->nodes.size() ? g->nodes[index].get() : nullptr; }
EXPORT Node* graph_primary_selection(Graph* g) { return g->primary; }
EXPORT Node* graph_first_secondary_selection(Graph* g) { return g->secondaries.empty() ? nullptr : g->secondaries[0]; }

/// A new primary drops the secondary selections; the same node again keeps them.
EXPORT void graph_set_primary_selection(Graph* g, Node* node) { g->set_primary(node); }

/// The primary node is never a secondary selection as well.
EXPORT void graph_toggle_secondary_selection(Graph* g, Node* node)
{
    if (g->primary == node)
        return;
    node->secondary_selected = !node->secondary_selected;
    if (node->secondary_selected)
        g->secondaries.push_back(node);
    else
        g->secondaries.erase(std::remove(g->secondaries.begin(), g->secondaries.end(), node), g->secondaries.end());
}

EXPORT void graph_clear_secondary_selections(Graph* g) { g->clear_secondaries(); }

/// Nothing without a primary selection; else the primary and every secondary selection.
EXPORT void graph_delete_selected_nodes(Graph* g)
{
    if (!g->primary)
        return;
    std::vector<Node*> selected = g->secondaries;
    selected.push_back(g->primary);
    g->set_primary(nullptr);
    for (Node* node : selected)
        g->delete_node(node);
}

EXPORT Node* graph_create_node(Graph* g, uint32_t node_type)
{
    Node* node = new_node(node_type);
    g->add(node);
    return node;
}

/// The graph takes over a node that belonged to the caller.
EXPORT void graph_add_node(Graph* g, Node* node) { g->add(node); }

/// The copy has no connections and is not selected.
EXPORT Node* graph_duplicate_node(Graph* g, Node* node)
{
    Node* copy = copy_without_connections(node);
    copy->primary_selected = copy->secondary_selected = false;
    g->add(copy);
    return copy;
}

// ---- exports: assets

EXPORT uint32_t assets_count(Assets* a) { return (uint32_t)a->items.size(); }
EXPORT Asset* assets_at(Assets* a, uint32_t index) { return index < a->items.size() ? a->items[index].get() : nullptr; }
EXPORT int assets_active_asset_idx(Assets* a) { return a->active; }
EXPORT Asset* assets_active_asset(Assets* a) { return a->active < 0 ? nullptr : a->items[a->active].get(); }

/// 0 when the index is already active or names no asset; -1 makes no asset active.
EXPORT int assets_activate_asset(Assets* a, int index)
{
    if (index == a->active || index < -1 || index >= (int)a->items.size())
        return 0;
    a->active = index;
    return 1;
}

EXPORT void assets_delete_active(Assets* a)
{
    if (a->active < 0)
        return;
    a->items.erase(a->items.begin() + a->active);
    a->active = -1;
    a->dirty = true;
}

/// 0, and nothing added, when the file is no PNG or JPEG image.
EXPORT int assets_load_embedded(Assets* a, const char16_t* filepath, int activate, const char16_t* asset_name)
{
    std::unique_ptr<ImgBuf> img = read_image(to_utf8(from_c(filepath)));
    if (!img)
        return 0;
    Asset* asset = new Asset();
    asset->name = from_c(asset_name);
    asset->filepath = from_c(filepath);
    asset->img = std::move(img);
    a->items.emplace_back(asset);
    if (activate)
        a->active = (int)a->items.size() - 1;
    a->dirty = true;
    return 1;
}

EXPORT void asset_name(Asset* asset, char16_t* out, int size) { copy_out(out, size, asset->name); }

EXPORT void asset_set_name(Asset* asset, const char16_t* name)
{
    set_changed(asset->name, from_c(name), asset->dirty);
}

// ---- exports: node, the caller's until a graph takes it

EXPORT Node* node_create() { return new Node(); }
EXPORT void node_delete(Node* node) { delete node; }
EXPORT Node* node_deep_copy(Node* node) { return new Node(*node); }
EXPORT Node* node_copy_from_without_connections(Node* node) { return copy_without_connections(node); }

EXPORT void node_set_type(Node* node, uint32_t type)
{
    node->type = type;
    node->add_default_params();
}

EXPORT void node_type_name(Node* node, char16_t* out, int size)
{
    const TypeSpec* spec = find_type_spec(node->type);
    copy_out(out, size, spec ? spec->name : ustr());
}

EXPORT int node_type_is_disabled(Node* node) { return find_type_spec(node->type) == nullptr; }

EXPORT uint32_t node_category(Node* node)
{
    const TypeSpec* spec = find_type_spec(node->type);
    return spec ? spec->category : 0;
}

EXPORT uint32_t node_bmpresource_id(Node* node)
{
    const TypeSpec* spec = find_type_spec(node->type);
    return spec ? spec->resource_id : IDB_NEWNODE_GEN_RGB;
}

EXPORT uint32_t node_all_categories_count(int generators)
{
    return (uint32_t)(generators ? gen_categories : op_categories).size();
}

EXPORT void node_all_categories_name(char16_t* out, int size, int generators, uint32_t index)
{
    const std::vector<CategorySpec>& cats = generators ? gen_categories : op_categories;
    copy_out(out, size, index < cats.size() ? cats[index].name : ustr());
}

EXPORT void node_all_categories_description(char16_t* out, int size, int generators, uint32_t index)
{
    const std::vector<CategorySpec>& cats = generators ? gen_categories : op_categories;
    copy_out(out, size, index < cats.size() ? cats[index].description : ustr());
}

/// Every node has the one output "RGB".
EXPORT uint32_t node_output_count(Node*) { return 1; }
EXPORT void node_output_name(Node*, char16_t* out, int size, uint32_t) { copy_out(out, size, u"RGB"); }
EXPORT uint32_t node_output_type(Node*, uint32_t) { return CT_RGBSTREAM; }

EXPORT uint32_t node_input_count(Node* node)
{
    const TypeSpec* spec = find_type_spec(node->type);
    return spec ? (uint32_t)spec->inputs.size() : 0;
}

EXPORT void node_input_name(Node* node, char16_t* out, int size, uint32_t input_index)
{
    const InputSpec* spec = node->input_spec(input_index);
    copy_out(out, size, spec ? spec->name : ustr());
}

EXPORT uint32_t node_input_type(Node* node, uint32_t input_index)
{
    const InputSpec* spec = node->input_spec(input_index);
    return spec ? spec->type : CT_NONE;
}

/// A null other removes the link on that input.
EXPORT void node_set_output_for_input_indexed(Node* node, uint32_t input_index, Node* other)
{
    const InputSpec* spec = node->input_spec(input_index);
    if (!spec)
        return;
    if (other)
        node->set(node->inputs[spec->name], other);
    else if (node->inputs.erase(spec->name))
        node->dirty = true;
}

EXPORT Node* node_outputnode_for_input_at(Node* node, uint32_t input_index)
{
    const InputSpec* spec = node->input_spec(input_index);
    return spec ? node->input_node(spec->name) : nullptr;
}

EXPORT void node_remove_all_outputs_for_input(Node* node, Node* other) { node->remove_inputs_from(other); }

EXPORT void node_add_input_for_output(Node* node, uint32_t output_index, Node* other)
{
    if (output_index != 0)
        return;
    node->outputs.push_back(other);
    node->dirty = true;
}

/// Removes one link to other; a node added twice keeps the second.
EXPORT void node_remove_input_for_output_node(Node* node, uint32_t output_index, Node* other)
{
    auto it = std::find(node->outputs.begin(), node->outputs.end(), other);
    if (output_index != 0 || it == node->outputs.end())
        return;
    node->outputs.erase(it);
    node->dirty = true;
}

EXPORT void node_remove_all_inputs_for_output(Node* node, Node* other) { node->remove_outputs_to(other); }

/// 0 (STRING) with the stored text, or 1 (FLOAT) with 0.0 when nothing is stored.
EXPORT uint32_t node_param_value_indexed(Node* node, RenderCtx*, char16_t* out, int size, float* fout, uint32_t group_index, uint32_t param_index)
{
    const ustr* text = node->param_text(group_index, param_index);
    copy_out(out, size, text ? *text : ustr());
    if (text)
        return 0;
    *fout = 0.0f;
    return 1;
}

EXPORT int node_param_value_as_uint(Node* node, RenderCtx*, uint32_t* out, uint32_t group_index, uint32_t param_index)
{
    const ustr* text = node->param_text(group_index, param_index);
    if (!text)
        return 0;
    *out = (uint32_t)parse_long(std::string(text->begin(), text->end()), 0);
    return 1;
}

/// The position of the stored name in the enum's names, 0 when it names none.
EXPORT int node_param_enum_value(Node* node, RenderCtx*, uint32_t* out, uint32_t group_index, uint32_t param_index)
{
    const ustr* text = node->param_text(group_index, param_index);
    if (!text)
        return 0;
    const std::vector<ustr>& names = node->param_spec(group_index, param_index)->enum_names;
    auto it = std::find(names.begin(), names.end(), *text);
    *out = it == names.end() ? 0 : (uint32_t)(it - names.begin());
    return 1;
}

EXPORT int node_param_value_as_float(Node* node, RenderCtx*, float* out, uint32_t group_index, uint32_t param_index)
{
    const ustr* text = node->param_text(group_index, param_index);
    if (!text)
        return 0;
    *out = parse_float(*text);
    return 1;
}

EXPORT int node_param_value_as_color(Node* node, RenderCtx*, float* r, float* g, float* b, float* alpha, uint32_t group_index, uint32_t param_index)
{
    const ustr* text = node->param_text(group_index, param_index);
    float c[4];
    if (!text || !parse_color(*text, c))
        return 0;
    *r = c[0];
    *g = c[1];
    *b = c[2];
    *alpha = c[3];
    return 1;
}

EXPORT void node_set_param_value(Node* node, const char16_t* key, const char16_t* value) { node->set(node->params[from_c(key)], from_c(value)); }

/// The typed setters change nothing for a parameter of another type.
EXPORT void node_set_param_value_uint(Node* node, uint32_t group_index, uint32_t param_index, uint32_t value)
{
    std::string s = std::to_string(value);
    node->set_typed_param(group_index, param_index, PT_UINT, ustr(s.begin(), s.end()));
}

EXPORT void node_set_param_value_float(Node* node, uint32_t group_index, uint32_t param_index, float value)
{
    node->set_typed_param(group_index, param_index, PT_FLOAT, format_float(value));
}

EXPORT void node_set_param_value_color(Node* node, uint32_t group_index, uint32_t param_index, float r, float g, float b, float alpha)
{
    node->set_typed_param(group_index, param_index, PT_RGB, format_color(r, g, b, alpha));
}

EXPORT uint32_t node_formal_param_group_count(Node* node)
{
    const TypeSpec* spec = find_type_spec(node->type);
    return spec ? (uint32_t)spec->groups.size() : 0;
}

EXPORT void node_formal_param_group_name(Node* node, uint32_t group_index, char16_t* out, int size)
{
    const TypeSpec* spec = find_type_spec(node->type);
    copy_out(out, size, spec && group_index < spec->groups.size() ? spec->groups[group_index].name : ustr());
}

EXPORT uint32_t node_formal_param_count(Node* node, uint32_t group_index)
{
    const TypeSpec* spec = find_type_spec(node->type);
    return spec && group_index < spec->groups.size() ? (uint32_t)spec->groups[group_index].params.size() : 0;
}

EXPORT void node_formal_param_name(Node* node, uint32_t group_index, uint32_t param_index, char16_t* out, int size)
{
    const ParamSpec* spec = node->param_spec(group_index, param_index);
    copy_out(out, size, spec ? spec->name : ustr());
}

EXPORT uint32_t node_formal_param_type_indexed(Node* node, uint32_t group_index, uint32_t param_index)
{
    const ParamSpec* spec = node->param_spec(group_index, param_index);
    return spec ? spec->type : PT_NONE;
}

/// No parameter of the two types is a UINT, so none has limits of its own.
EXPORT uint32_t node_formal_param_uint_minval(Node*, uint32_t, uint32_t) { return 0; }
EXPORT uint32_t node_formal_param_uint_maxval(Node*, uint32_t, uint32_t) { return 0; }

EXPORT int node_formal_param_float_has_minval(Node* node, uint32_t group_index, uint32_t param_index)
{
    const ParamSpec* spec = node->param_spec(group_index, param_index);
    return spec && spec->has_min;
}

/// 0.0 without a minimum and 1.0 without a maximum, the range most parameters have.
EXPORT float node_formal_param_float_minval(Node* node, uint32_t group_index, uint32_t param_index)
{
    const ParamSpec* spec = node->param_spec(group_index, param_index);
    return spec && spec->has_min ? spec->min : 0.0f;
}

EXPORT int node_formal_param_float_has_maxval(Node* node, uint32_t group_index, uint32_t param_index)
{
    const ParamSpec* spec = node->param_spec(group_index, param_index);
    return spec && spec->has_max;
}

EXPORT float node_formal_param_float_maxval(Node* node, uint32_t group_index, uint32_t param_index)
{
    const ParamSpec* spec = node->param_spec(group_index, param_index);
    return spec && spec->has_max ? spec->max : 1.0f;
}

EXPORT uint32_t node_formal_param_enum_count(Node* node, uint32_t group_index, uint32_t param_index)
{
    const ParamSpec* spec = node->param_spec(group_index, param_index);
    return spec ? (uint32_t)spec->enum_names.size() : 0;
}

EXPORT void node_formal_param_enum_name(Node* node, uint32_t group_index, uint32_t param_index, uint32_t enum_index, char16_t* out, int size)
{
    const ParamSpec* spec = node->param_spec(group_index, param_index);
    copy_out(out, size, spec && enum_index < spec->enum_names.size() ? spec->enum_names[enum_index] : ustr());
}

EXPORT int node_is_disabled(Node* node) { return node->disabled; }
EXPORT void node_set_disabled(Node* node, int disable) { node->set(node->disabled, disable != 0); }
EXPORT int node_display_x(Node* node) { return node->x; }
EXPORT int node_display_y(Node* node) { return node->y; }
EXPORT int node_display_w(Node* node) { return node->w; }
EXPORT int node_display_h(Node* node) { return node->h; }
EXPORT void node_set_display_x(Node* node, int val) { node->set(node->x, val); }
EXPORT void node_set_display_y(Node* node, int val) { node->set(node->y, val); }
EXPORT void node_set_display_w(Node* node, int val) { node->set(node->w, val); }
EXPORT void node_set_display_h(Node* node, int val) { node->set(node->h, val); }
EXPORT int node_is_primary_selected(Node* node) { return node->primary_selected; }
EXPORT int node_is_secondary_selected(Node* node) { return node->secondary_selected; }
EXPORT void node_name(Node* node, char16_t* out, int size) { copy_out(out, size, node->name); }
EXPORT void node_set_name(Node* node, const char16_t* name) { node->set(node->name, from_c(name)); }
EXPORT int node_minimized(Node* node) { return node->minimized; }
EXPORT void node_toggle_minimized(Node* node) { node->set(node->minimized, !node->minimized); }

EXPORT void node_render(Node* node, RenderCtx* ctx)
{
    if (ctx->target)
        render_into(node, ctx->target, ctx);
}
